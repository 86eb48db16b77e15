// Stand-in for the game's own assembly (Assembly-CSharp): its pre-run menu, the run's camera and
// character details, its sounds and the keypad prefab it keeps in Resources. Not the game.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class PreRunScript : MonoBehaviour
{
    public static PreRunScript instance;
    public static int characterSelected;
    private bool startedLoading;

    // The game's own height range for each character.
    static readonly int[,] Heights = { { 130, 160 }, { 104, 128 }, { 143, 176 } };

    void Awake()
    {
        instance = this;
        Resources.Register("Special/LifepodMinigame", Keypad());
    }

    // Kept out of line so that a patch on it is never inlined away.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartRun()
    {
        startedLoading = true;
        int c = characterSelected >= 0 && characterSelected < 3 ? characterSelected : 0;
        GameObject run = new GameObject("Run");
        WoundView.view = run.AddComponent<WoundView>();
        WoundView.view.SetCharDetails(Random.Range(Heights[c, 0], Heights[c, 1] + 1), Random.Range(10, 26), Random.Range(1, 100000), c);
        run.AddComponent<PlayerCamera>();
    }

    // Header, display, the clear key, then the digit keys 1-9 and 0, laid out as a keypad.
    static GameObject Keypad()
    {
        GameObject pad = new GameObject("LifepodMinigame");
        pad.AddComponent<Image>();
        Part(pad, "Header", "", 0f, 440f, 900f, 100f);
        Part(pad, "Display", "", 0f, 320f, 600f, 120f);
        Part(pad, "Clear", "C", -200f, -320f, 180f, 140f);
        for (int i = 1; i <= 10; i++)
            Part(pad, "Key", (i % 10).ToString(), i == 10 ? 0f : (i - 1) % 3 * 200f - 200f, i == 10 ? -320f : 160f - (i - 1) / 3 * 160f, 180f, 140f);
        return pad;
    }

    static void Part(GameObject pad, string name, string label, float x, float y, float w, float h)
    {
        GameObject g = new GameObject(name);
        g.transform.SetParent(pad.transform, false);
        g.AddComponent<Image>();
        RectTransform r = g.GetComponent<RectTransform>();
        r.anchoredPosition = new Vector2(x, y);
        r.sizeDelta = new Vector2(w, h);
        GameObject t = new GameObject("Text");
        t.transform.SetParent(g.transform, false);
        t.AddComponent<TMPro.TextMeshProUGUI>().text = label;
    }
}

public class PlayerCamera : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
}

public static class SaveSystem
{
    public static bool loadedRun;
}

public class WoundView : MonoBehaviour
{
    public static WoundView view;
    // Height, age, number and the character.
    public int[] cInfo = new int[4];

    public void SetCharDetails(int height, int age, int number, int character)
    {
        cInfo = new[] { height, age, number, character };
    }
}

public static class Sound
{
    public static void Play(string name, Vector2 position) { }
}
