/*
 * Drives the game from standard input: Main registers the scenes, loads MainPage, then hands each
 * typed line to Run until input ends or a quit is requested. Run splits a line into a command and
 * up to two arguments, then acts on it. A command can become engine input (mouse, buttons, keys),
 * a direct edit or a method call on a named object, or a printout of an object's state. Except
 * after frames and quit, Run then advances FramesPerLine frames through Frames, which sleeps
 * between frames to hold Application.targetFrameRate.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// The player's part: loads the first scene, runs frames, and turns typed lines into the user's
/// clicks and edits. After each line frames run for a tenth of a second, about the shortest time
/// between two clicks.
/// </summary>
public static class Host
{
    /// <summary>
    /// Six frames last a tenth of a second only when targetFrameRate is 60; with no target rate
    /// they run back to back.
    /// </summary>
    const int FramesPerLine = 6;

    static Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Clock time in milliseconds of the last frame; it carries over between calls to Frames, so
    /// pacing continues from one line to the next.
    /// </summary>
    static double lastFrame;

    public static void Main()
    {
        Scenes.Register();
        Start();
        string line;
        while (!Engine.QuitRequested && (line = Console.ReadLine()) != null)
        {
            Run(line);
        }
    }

    public static void Start()
    {
        SceneManager.LoadScene("MainPage");
        // LoadScene only queues the scene; this frame loads it at its end, so the scene's objects
        // exist before the first line is read.
        Frames(1);
    }

    public static void Run(string line)
    {
        // At most three parts, so the last keeps its inner spaces: "set Name hello world" gives
        // the value "hello world".
        string[] words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        try
        {
            switch (words.Length == 0 ? "" : words[0])
            {
                case "":
                    break;
                case "set":
                    Set(Find(words[1]), words.Length > 2 ? words[2] : "");
                    break;
                case "mouse":
                    // The invariant culture reads a dot as the decimal point, so "12.5" parses the
                    // same on any system locale.
                    Engine.SetMouse(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture));
                    break;
                case "press":
                    Engine.Press(int.Parse(words[1]));
                    break;
                case "release":
                    Engine.Release(int.Parse(words[1]));
                    break;
                case "key":
                    // Only the exact word down presses the key; any other word releases it.
                    Engine.SetKey(Enum.Parse<KeyCode>(words[1]), words[2] == "down");
                    break;
                case "frames":
                    Frames(int.Parse(words[1]));
                    // Returns so only the requested frames run, not six more.
                    return;
                case "print":
                    Console.WriteLine(Print(words[1]));
                    break;
                case "quit":
                    Application.Quit();
                    // Returns without frames; Application.Quit sets Engine.QuitRequested, which
                    // ends the loop in Main and stops Frames.
                    return;
                default:
                    // Any other first word is taken as Name.Method, with the second word as its
                    // argument or null.
                    Call(words[0], words.Length > 1 ? words[1] : null);
                    break;
            }
        }
        catch (Exception e)
        {
            // As in the player, a failing call is logged and the frames go on.
            Console.WriteLine((e.InnerException ?? e).ToString());
        }
        Frames(FramesPerLine);
    }

    /// <summary>
    /// Runs frames paced at Application.targetFrameRate, so the solutions' tasks get real time.
    /// </summary>
    public static void Frames(int count)
    {
        for (int i = 0; i < count && !Engine.QuitRequested; i++)
        {
            if (Application.targetFrameRate > 0)
            {
                // Time left until one frame interval after the last frame. At 60 frames per second
                // the interval is 16.67 ms, so with the last frame at 100 ms and now at 105 ms the
                // wait is 11.67 ms, slept as 11.
                double wait = lastFrame + 1000.0 / Application.targetFrameRate - clock.Elapsed.TotalMilliseconds;
                if (wait > 0)
                {
                    Thread.Sleep((int)wait);
                }
            }
            lastFrame = clock.Elapsed.TotalMilliseconds;
            Engine.Frame();
        }
    }

    /// <summary>
    /// "Name.Method [value]": what a button's OnClick does, on the active object Name.
    /// </summary>
    static void Call(string target, string value)
    {
        // The last dot splits object from method, so "Panel.A.Run" calls Run on the object named
        // Panel.A; a word without a dot makes Substring throw, which Run prints.
        int dot = target.LastIndexOf('.');
        GameObject obj = GameObject.Find(target.Substring(0, dot));
        if (obj == null)
        {
            Console.WriteLine("No active object " + target.Substring(0, dot));
            return;
        }
        foreach (MonoBehaviour behaviour in obj.GetComponentsInChildren<MonoBehaviour>())
        {
            MethodInfo method = behaviour.GetType().GetMethod(target.Substring(dot + 1));
            // Components of children are walked, but only those on obj itself qualify; the first
            // with a public method of that name is called.
            if (behaviour.gameObject == obj && method != null)
            {
                ParameterInfo[] parameters = method.GetParameters();
                // Only the first parameter is filled, converting the word with the invariant
                // culture, so "0.5" becomes 0.5f for a float parameter.
                object[] args = parameters.Length == 0 ? null : new[] { Convert.ChangeType(value, parameters[0].ParameterType, CultureInfo.InvariantCulture) };
                method.Invoke(behaviour, args);
                return;
            }
        }
        Console.WriteLine("No method " + target);
    }

    static GameObject Find(string name)
    {
        // GameObject.Find sees active objects only; the fallback also finds inactive scene
        // objects, such as a hidden panel.
        return GameObject.Find(name) ?? Engine.Objects.FirstOrDefault(obj => obj.name == name);
    }

    /// <summary>
    /// "set Name value": the user's edit of a Slider, Toggle or InputField.
    /// </summary>
    static void Set(GameObject obj, string value)
    {
        // Each control type present on the object is set independently, each parsing the value its
        // own way.
        if (obj.GetComponent<Slider>() != null)
        {
            obj.GetComponent<Slider>().value = float.Parse(value, CultureInfo.InvariantCulture);
        }
        if (obj.GetComponent<Toggle>() != null)
        {
            obj.GetComponent<Toggle>().isOn = bool.Parse(value);
        }
        if (obj.GetComponent<InputField>() != null)
        {
            obj.GetComponent<InputField>().text = value;
        }
    }

    /// <summary>
    /// "print Name": what the screen shows of Name.
    /// </summary>
    static string Print(string name)
    {
        GameObject obj = Find(name);
        if (obj == null)
        {
            return name + ": not found";
        }
        string shown = name + ": " + (obj.activeInHierarchy ? "active" : "inactive");
        if (obj.GetComponent<Text>() != null)
        {
            shown += ", text: " + obj.GetComponent<Text>().text;
        }
        if (obj.GetComponent<TextMeshPro>() != null)
        {
            shown += ", text: " + obj.GetComponent<TextMeshPro>().text;
        }
        if (obj.GetComponent<InputField>() != null)
        {
            shown += ", text: " + obj.GetComponent<InputField>().text;
        }
        if (obj.GetComponent<Slider>() != null)
        {
            shown += ", value: " + obj.GetComponent<Slider>().value.ToString(CultureInfo.InvariantCulture);
        }
        if (obj.GetComponent<Toggle>() != null)
        {
            shown += ", on: " + obj.GetComponent<Toggle>().isOn;
        }
        if (obj.GetComponent<Button>() != null)
        {
            shown += ", interactable: " + obj.GetComponent<Button>().interactable;
        }
        return shown;
    }
}
