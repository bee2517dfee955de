// Stand-in for Unity's UnityEngine.Canvas and UnityEngine.Sprite: placeholders that draw nothing.
namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
    }

    public sealed class Sprite : Object
    {
        public Rect rect { get; set; }
    }
}
