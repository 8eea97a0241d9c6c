// The start: registers the scenes, loads MenuScene and runs the frame loop on commands read from
// standard input, one a line (see README.md).
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Gameplay;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Game
{
    public static void Start()
    {
        Host.Reset();
        Scenes.Register();
        SceneManager.LoadScene("MenuScene");
        Host.Settle();
    }

    /// Runs one command and the frames until its work has settled; false once the program ends.
    public static bool Run(string line)
    {
        var parts = line.Trim().Split(' ', 2);
        var arg = parts.Length > 1 ? parts[1] : "";
        bool found = true;
        switch (parts[0])
        {
            case "": return true;
            case "quit": return false;
            case "click": found = Host.Click(arg); break;
            case "key": Host.Press(Enum.Parse<KeyCode>(arg, true)); break;
            case "wait": Host.Run(float.Parse(arg, CultureInfo.InvariantCulture)); break;
            case "screen": Console.Write(Screen()); break;
            case "profile":
                // Another player signing in at this machine, or the first one again.
                var signIn = Authentication.Authenticate(arg, 1);
                while (!signIn.IsCompleted) Host.Frame();
                Console.WriteLine($"Signed in as {arg}: {Authentication.PlayerId}");
                break;
            case "type":
                // The object's name may hold spaces: the longest name that is an input field wins.
                var words = arg.Split(' ');
                found = Enumerable.Range(1, words.Length).Reverse()
                    .Any(n => Host.Type(string.Join(' ', words.Take(n)), string.Join(' ', words.Skip(n))));
                break;
            case "drag":
                var d = arg.Split(' ');
                found = Host.Drag(string.Join(' ', d.SkipLast(2)), float.Parse(d[^2], CultureInfo.InvariantCulture), float.Parse(d[^1], CultureInfo.InvariantCulture));
                break;
            default: Console.WriteLine($"Unknown command: {parts[0]}"); return true;
        }
        if (!found) Console.WriteLine($"No active object for: {arg}");
        Host.Settle();
        return !Application.quitRequested;
    }

    /// The active texts, inputs and buttons, then the board's tiles and meeples.
    public static string Screen()
    {
        var text = new StringBuilder("--- screen ---\n");
        void Walk(GameObject go, string path)
        {
            if (!go.activeInHierarchy) return;
            path = path == null ? go.name : path + "/" + go.name;
            if (go.GetComponent<TextMeshProUGUI>() is TextMeshProUGUI t && t.text != "") text.AppendLine($"{path}: {t.text}");
            if (go.GetComponent<TMP_InputField>() is TMP_InputField f) text.AppendLine($"{path}: [{f.text}]");
            if (go.GetComponent<Button>() != null) text.AppendLine($"{path}: <button>");
            if (go.GetComponent<Toggle>() is Toggle o) text.AppendLine($"{path}: <toggle {(o.isOn ? "on" : "off")}>");
            if (go.GetComponent<Image>() is Image image) text.AppendLine($"{path}: {image.color}");
            if (go.name == "Highlight(Clone)") text.AppendLine($"{path}: at {go.transform.position}");
            if (go.GetComponent<Tile>() is Tile tile)
                text.AppendLine($"{path}: tile {tile.Index} at {tile.transform.position} rotation {tile.Rotation}{(tile.Placed ? " placed" : "")}");
            if (go.GetComponent<Meeple>() is Meeple m && m.Player != null)
                text.AppendLine($"{path}: meeple of {m.Player.Name} at {m.transform.position}{(m.IsPlaced ? " on " + m.Vertex.Type : "")}");
            for (int i = 0; i < go.transform.childCount; i++) Walk(go.transform.GetChild(i).gameObject, path);
        }
        foreach (var root in Host.Roots()) Walk(root, null);
        return text.ToString();
    }
}

public static class Program
{
    public static void Main()
    {
        Game.Start();
        string line;
        while ((line = Console.ReadLine()) != null && Game.Run(line)) { }
    }
}
