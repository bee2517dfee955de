/*
 * Holds one static flag, showScreen, which starts as true.
 */
using UnityEngine.SceneManagement;
using UnityEngine;
using UnityEngine.UI;

public class SplashScreenHelper : MonoBehaviour
{

    public static bool showScreen = true;

}
