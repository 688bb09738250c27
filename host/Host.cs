// The game's start: does Unity's part on the stand-ins in stubs/. It loads the scene, runs frames of 1/60 s
// and gives the player's typed commands to the game as input, until input ends or the game quits.
using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class Host
{
    public const float FrameTime = 1f / 60f;

    public static void Main()
    {
        Scene.Load();
        string line;
        while (!Application.quitRequested && (line = Console.ReadLine()) != null)
        {
            // As Unity's console does, an error is shown and the game goes on.
            try { Execute(line); }
            catch (Exception e) { Console.WriteLine(e.Message); }
        }
    }

    public static void Execute(string line)
    {
        var words = line.Trim().Split(' ', 3);
        switch (words[0])
        {
            case "click": Click(words[1]); break;
            case "type": GameObject.Find(words[1]).GetComponent<TMP_InputField>().text = words.Length > 2 ? words[2] : ""; break;
            case "wait": for (int i = (int)MathF.Round(Number(words[1]) * 60); i > 0; i--) Engine.Frame(FrameTime); break;
            case "tap": Tap(new Vector3(Number(words[1]), Number(words[2]), 0)); break;
            case "key":
                Input.keyDown = Enum.Parse<KeyCode>(words[1], true);
                Engine.Frame(FrameTime);
                Input.keyDown = KeyCode.None;
                break;
            case "show": Show(); break;
            default: Console.WriteLine("commands: click NAME, type NAME TEXT, wait SECONDS, tap X Y, key escape, show"); break;
        }
    }

    static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);

    // A click, as a player can make one: on an active, interactable button, within a frame.
    static void Click(string name)
    {
        var button = GameObject.Find(name)?.GetComponent<Button>();
        if (button == null) Console.WriteLine("no button " + name);
        else if (!button.gameObject.activeInHierarchy) Console.WriteLine(name + " is not on the screen");
        else if (!button.interactable) Console.WriteLine(name + " is not interactable");
        else Engine.Frame(FrameTime, button.onClick.Invoke);
    }

    // The mouse held at a world point for one frame, given to Input in screen pixels through the camera.
    static void Tap(Vector3 world)
    {
        Input.mousePosition = Camera.main.WorldToScreenPoint(world);
        Input.mouseHeld = true;
        Engine.Frame(FrameTime);
        Input.mouseHeld = false;
    }

    static void Show()
    {
        foreach (var text in Object.FindObjectsOfType<TextMeshProUGUI>())
        {
            var c = text.color;
            string tint = c.r == 1 && c.g == 1 && c.b == 1 ? "" : FormattableString.Invariant($" (colour {c.r:0.##} {c.g:0.##} {c.b:0.##})");
            Console.WriteLine(text.gameObject.name + ": " + text.text.Replace("\n", " ") + tint);
        }
        foreach (var field in Object.FindObjectsOfType<TMP_InputField>()) Console.WriteLine($"{field.gameObject.name} field: {field.text}");
        foreach (var button in Object.FindObjectsOfType<Button>()) Console.WriteLine($"[{button.gameObject.name}]" + (button.interactable ? "" : " not interactable"));
        foreach (var image in Object.FindObjectsOfType<Image>())
            if (image.sprite != null && image.color.a > 0) Console.WriteLine($"{image.gameObject.name} image: {image.sprite.name}");
        foreach (var card in Object.FindObjectsOfType<CardController>())
        {
            var p = card.transform.position;
            Console.WriteLine(FormattableString.Invariant($"card {card.GetComponent<SpriteRenderer>().sprite.name} at {p.x:0.00} {p.y:0.00}"));
        }
    }
}
