/*
 * Builds the input actions in code at runtime instead of loading them from an asset file. The
 * constructor creates an empty InputActionAsset, adds a Player map and a Vehicle map, and hands
 * each map to a wrapper class that adds that map's actions and exposes them as properties.
 * Enabling, disabling and lookup go through the shared asset, so they act on both maps at once.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// The project's input actions, as the Input System generates their wrapper: the Player map (on
/// foot) and the Vehicle map (in a seat), with an action object per action.
/// </summary>
public class InputSystem_Actions
{
    public InputSystem_Actions()
    {
        // The maps must be added before the wrappers are built, because each wrapper adds its
        // actions to the map it is given.
        asset = ScriptableObject.CreateInstance<InputActionAsset>();
        Player = new PlayerActions(asset.AddActionMap("Player"));
        Vehicle = new VehicleActions(asset.AddActionMap("Vehicle"));
    }

    public InputActionAsset asset { get; }
    public PlayerActions Player { get; }
    public VehicleActions Vehicle { get; }

    /// <summary>
    /// Enabling the asset enables every map in it, so the Player and Vehicle actions start
    /// listening together.
    /// </summary>
    public void Enable() => asset.Enable();
    public void Disable() => asset.Disable();
    /// <summary>
    /// Accepts an action name or id, and also a "Map/Action" path such as "Vehicle/Zoom". It
    /// returns null for an unknown action unless throwIfNotFound is true, in which case it throws.
    /// </summary>
    public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false) => asset.FindAction(actionNameOrId, throwIfNotFound);

    public class PlayerActions
    {
        public PlayerActions(InputActionMap map)
        {
            // Move and Look are Value actions, which report a continuous value such as a vector.
            // The others are Button actions, which report presses.
            Move = map.AddAction("Move", InputActionType.Value);
            Look = map.AddAction("Look", InputActionType.Value);
            Interact = map.AddAction("Interact", InputActionType.Button);
            Aim = map.AddAction("Aim", InputActionType.Button);
            Fire1 = map.AddAction("Fire1", InputActionType.Button);
            Jump = map.AddAction("Jump", InputActionType.Button);
            Crouch = map.AddAction("Crouch", InputActionType.Button);
            Sprint = map.AddAction("Sprint", InputActionType.Button);
            Reload = map.AddAction("Reload", InputActionType.Button);
            NextItem = map.AddAction("NextItem", InputActionType.Button);
            PreviousItem = map.AddAction("PreviousItem", InputActionType.Button);
            ChangeModel = map.AddAction("ChangeModel", InputActionType.Button);
            // Ten direct slot buttons, numbered 0 to 9.
            Item0 = map.AddAction("Item0", InputActionType.Button);
            Item1 = map.AddAction("Item1", InputActionType.Button);
            Item2 = map.AddAction("Item2", InputActionType.Button);
            Item3 = map.AddAction("Item3", InputActionType.Button);
            Item4 = map.AddAction("Item4", InputActionType.Button);
            Item5 = map.AddAction("Item5", InputActionType.Button);
            Item6 = map.AddAction("Item6", InputActionType.Button);
            Item7 = map.AddAction("Item7", InputActionType.Button);
            Item8 = map.AddAction("Item8", InputActionType.Button);
            Item9 = map.AddAction("Item9", InputActionType.Button);
        }

        /// <summary>
        /// These are get-only properties set once in the constructor, so a wrapper keeps the same
        /// action objects for its whole lifetime.
        /// </summary>
        public InputAction Move { get; }
        public InputAction Look { get; }
        public InputAction Interact { get; }
        public InputAction Aim { get; }
        public InputAction Fire1 { get; }
        public InputAction Jump { get; }
        public InputAction Crouch { get; }
        public InputAction Sprint { get; }
        public InputAction Reload { get; }
        public InputAction NextItem { get; }
        public InputAction PreviousItem { get; }
        public InputAction ChangeModel { get; }
        public InputAction Item0 { get; }
        public InputAction Item1 { get; }
        public InputAction Item2 { get; }
        public InputAction Item3 { get; }
        public InputAction Item4 { get; }
        public InputAction Item5 { get; }
        public InputAction Item6 { get; }
        public InputAction Item7 { get; }
        public InputAction Item8 { get; }
        public InputAction Item9 { get; }
    }

    public class VehicleActions
    {
        public VehicleActions(InputActionMap map)
        {
            // The seat actions live in their own map, which can be enabled or disabled apart from
            // the Player map.
            NextSeat = map.AddAction("NextSeat", InputActionType.Button);
            PreviousSeat = map.AddAction("PreviousSeat", InputActionType.Button);
            Zoom = map.AddAction("Zoom", InputActionType.Button);
        }

        public InputAction NextSeat { get; }
        public InputAction PreviousSeat { get; }
        public InputAction Zoom { get; }
    }
}
