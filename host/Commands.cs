/*
 * Reads one typed line, runs the matching command against the objects EngineLoop holds, and writes
 * any complaint or report to the given writer. Commands that change input or objects then advance
 * exactly one frame, so their effect has been processed before the next line is read. Wait and
 * hold advance their own frame counts, and screen advances none. Run returns false only for quit,
 * which is what stops Program's read loop.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;

/// <summary>
/// The typed commands: click, type, key, hold, axis, wait, focus, screen and quit.
/// </summary>
public static class Commands
{
    public static bool Run(string line, TextWriter output)
    {
        // A limit of three keeps everything after the second word together, so "type NameField
        // hello world" gives the text "hello world". Blank lines give no words and are ignored.
        string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return true;
        }
        switch (words[0])
        {
            case "click":
                Click(words[1], words.Length > 2 ? words[2] : null, output);
                EngineLoop.RunFrame();
                break;
            case "type":
                Type(words[1], words.Length > 2 ? words[2] : "", output);
                EngineLoop.RunFrame();
                break;
            case "key":
                EngineLoop.PressKey(Key(words[1]));
                EngineLoop.RunFrame();
                break;
            case "hold":
                // The key stays down for every frame Wait runs and is released afterwards without
                // a further frame.
                KeyCode key = Key(words[1]);
                EngineLoop.SetKey(key, true);
                Wait(Seconds(words[2]));
                EngineLoop.SetKey(key, false);
                break;
            case "axis":
                // Split again without a limit because the axis name may itself contain spaces.
                Axis(line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries));
                EngineLoop.RunFrame();
                break;
            case "wait":
                Wait(Seconds(words[1]));
                break;
            case "focus":
                EngineLoop.SetFocus(words[1] == "on");
                EngineLoop.RunFrame();
                break;
            case "screen":
                Screen(output);
                break;
            case "quit":
                return false;
            default:
                output.WriteLine("unknown command: " + words[0]);
                break;
        }
        return true;
    }

    private static KeyCode Key(string name)
    {
        // Case is ignored, so "space" and "Space" both give KeyCode.Space.
        return (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
    }

    private static float Seconds(string text)
    {
        // Invariant culture makes "0.5" parse the same whatever the machine's locale.
        return float.Parse(text, CultureInfo.InvariantCulture);
    }

    // "axis NAME VALUE": a number names a Rewired player 0 action, anything else a Unity input axis ("Mouse X").
    private static void Axis(string[] words)
    {
        // Every word between the command and the last one forms the name: "axis Mouse X 0.5" gives
        // the name "Mouse X" and the value 0.5.
        string name = string.Join(" ", words, 1, words.Length - 2);
        float value = float.Parse(words[words.Length - 1], CultureInfo.InvariantCulture);
        if (int.TryParse(name, out int action))
        {
            Rewired.ReInput.players.GetPlayer(0).SetAxis(action, value);
        }
        else
        {
            EngineLoop.SetAxis(name, value);
        }
    }

    private static void Wait(float seconds)
    {
        // At least one frame always runs. With a 1/60 s frame time, "wait 0.5" runs 30 frames and
        // "wait 0" runs one.
        for (int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / EngineLoop.FrameTime)); frames > 0; frames--)
        {
            EngineLoop.RunFrame();
        }
    }

    private static void Click(string method, string argument, TextWriter output)
    {
        // The first active object in AllObjects order with a behaviour exposing a public instance
        // method of that name wins; later matches are not called.
        foreach (GameObject go in EngineLoop.AllObjects.Where(o => o.activeInHierarchy))
        {
            foreach (MonoBehaviour component in go.GetComponents<MonoBehaviour>())
            {
                MethodInfo info = component.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance);
                if (info != null)
                {
                    ParameterInfo[] parameters = info.GetParameters();
                    // Only a first parameter is filled, from the text after the method name
                    // converted to that parameter's type.
                    object[] values = parameters.Length == 0 ? null
                        : new[] { Convert.ChangeType(argument, parameters[0].ParameterType, CultureInfo.InvariantCulture) };
                    info.Invoke(component, values);
                    return;
                }
            }
        }
        output.WriteLine("nothing to click: " + method);
    }

    private static void Type(string objectName, string text, TextWriter output)
    {
        GameObject go = GameObject.Find(objectName);
        // A legacy InputField is tried before a TextMesh Pro one; when Find gives null, both tests
        // fail and the message is written.
        if (go?.GetComponent<UnityEngine.UI.InputField>() is UnityEngine.UI.InputField field)
        {
            field.text = text;
        }
        else if (go?.GetComponent<TMP_InputField>() is TMP_InputField tmpField)
        {
            tmpField.text = text;
        }
        else
        {
            output.WriteLine("no input field: " + objectName);
        }
    }

    private static void Screen(TextWriter output)
    {
        foreach (GameObject go in EngineLoop.AllObjects.Where(o => o.activeInHierarchy))
        {
            Vector3 angles = go.transform.eulerAngles;
            // Rotation is added only when it is not zero.
            output.WriteLine($"{go.name} at {go.transform.position}" + (angles == Vector3.zero ? "" : $" turned {angles}"));
            foreach (MonoBehaviour component in go.GetComponents<MonoBehaviour>())
            {
                // The first of the four text-bearing component kinds that matches supplies the
                // text; other behaviours give null and print nothing.
                string text = (component as TMP_Text)?.text ?? (component as UnityEngine.UI.Text)?.text
                    ?? (component as UnityEngine.UI.InputField)?.text ?? (component as TMP_InputField)?.text;
                if (text != null)
                {
                    output.WriteLine($"  text: \"{text}\"");
                }
                if (component is FG.Common.FallguyCustomisationHandler costume)
                {
                    output.WriteLine($"  costume: top {costume.Top}, bottom {costume.Bottom}, colour {costume.Colour}");
                }
                if (component is Rennelor.Tools.MVVM.ViewModel)
                {
                    // DeclaredOnly limits the dump to properties declared on the concrete view
                    // model class, leaving inherited ones out.
                    foreach (PropertyInfo property in component.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        output.WriteLine($"  {property.Name} = {property.GetValue(component)}");
                    }
                }
            }
        }
    }
}
