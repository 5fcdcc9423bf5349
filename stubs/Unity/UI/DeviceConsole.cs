// Stand-in for the device and its screen (stand-in-only API): a person or a script plays the client through stdin commands, run between frames.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class DeviceConsole
    {
        static readonly ConcurrentQueue<string> queue = new ConcurrentQueue<string>();
        static IEnumerator queued, direct;   // the multi-frame command in progress from stdin / from Execute
        static TextWriter output = Console.Out;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        const int DragFrames = 10;

        static DeviceConsole() { Engine.BetweenFrames += Tick; }

        public static void Start(TextReader input, TextWriter output)
        {
            DeviceConsole.output = output;
            new Thread(() =>
            {
                try { string line; while ((line = input.ReadLine()) != null) queue.Enqueue(line); }
                catch (Exception) { }   // input closed: the game goes on
            }) { IsBackground = true, Name = "DeviceConsole" }.Start();
        }

        public static void Execute(string line)
        {
            var run = Run(line);
            if (!Advance(run)) return;
            direct = run;
            while (direct == run && !Engine.IsQuitting) { Engine.Step(); Thread.Sleep(15); }   // real-time frames at about 60 a second
        }

        static void Tick()
        {
            if (direct != null && !Advance(direct)) direct = null;
            if (queued != null && !Advance(queued)) queued = null;
            if (queued == null && queue.TryDequeue(out var line))
            {
                var run = Run(line);
                if (Advance(run)) queued = run;
            }
        }

        static bool Advance(IEnumerator run)
        {
            try { return run.MoveNext(); }
            catch (Exception e) { Print("error: " + e.Message); Debug.LogException(e); return false; }
        }

        static void Print(string s) { output.WriteLine(s); output.Flush(); }

        static IEnumerator Run(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) yield break;
            Print("> " + line);
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line.Substring(0, sp), rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            string[] args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (cmd)
            {
                case "screen": output.Write(Screen()); output.Flush(); break;
                case "click":
                    {
                        var b = Pick<Button>(rest, "button");
                        if (b != null) b.onClick.Invoke();
                        break;
                    }
                case "type":
                    {
                        if (args.Length == 0) { Print("error: usage: type NAME TEXT"); break; }
                        var f = Pick<TMP_InputField>(args[0], "input");
                        if (f == null) break;
                        f.text = rest.Substring(args[0].Length).TrimStart();
                        f.onEndEdit.Invoke(f.text);
                        break;
                    }
                case "slide":
                    {
                        if (args.Length != 2 || !float.TryParse(args[1], NumberStyles.Float, Inv, out float v)) { Print("error: usage: slide NAME VALUE"); break; }
                        var s = Pick<Slider>(args[0], "slider");
                        if (s != null) s.value = v;
                        break;
                    }
                case "drag":
                    {
                        var n = args.Select(a => float.TryParse(a, NumberStyles.Float, Inv, out float x) ? x : float.NaN).ToArray();
                        if (n.Length != 4 || n.Any(float.IsNaN)) { Print("error: usage: drag X1 Y1 X2 Y2"); break; }
                        var cam = Camera.main;
                        if (cam == null) { Print("error: no main camera"); break; }
                        Vector2 a = cam.WorldToScreenPoint(new Vector3(n[0], n[1], 0)), b = cam.WorldToScreenPoint(new Vector3(n[2], n[3], 0));
                        if (!Engine.InStep) yield return null;   // press at the start of a frame, as from stdin
                        Input.Press(a, true);
                        Send(EventTriggerType.PointerDown, a);
                        for (int i = 1; i <= DragFrames; i++)
                        {
                            yield return null;
                            var p = Vector2.LerpUnclamped(a, b, i / (float)DragFrames);
                            Input.pointer = p;
                            // BeginDrag is sent on the first moved frame, however short the move.
                            // Unity's EventSystem waits until the pointer has passed its drag
                            // threshold before it begins a drag.
                            if (i == 1) Send(EventTriggerType.BeginDrag, p);
                            Send(EventTriggerType.Drag, p);
                        }
                        yield return null;
                        Input.Press(b, false);
                        Send(EventTriggerType.PointerUp, b);
                        Send(EventTriggerType.EndDrag, b);
                        break;
                    }
                case "key":
                    {
                        if (args.Length != 2 || !float.TryParse(args[1], NumberStyles.Float, Inv, out float v)) { Print("error: usage: key AXIS VALUE"); break; }
                        Input.SetAxis(args[0], v);
                        break;
                    }
                case "wait":
                    {
                        if (args.Length != 1 || !float.TryParse(args[0], NumberStyles.Float, Inv, out float secs)) { Print("error: usage: wait SECONDS"); break; }
                        for (float t = 0; t < secs; t += Time.unscaledDeltaTime) yield return null;
                        break;
                    }
                case "until":
                    {
                        float secs = 30;
                        string text = rest;
                        if (args.Length > 1 && float.TryParse(args[^1], NumberStyles.Float, Inv, out float s)) { secs = s; text = rest.Substring(0, rest.LastIndexOf(' ')).TrimEnd(); }
                        if (text.Length == 0) { Print("error: usage: until TEXT [SECONDS]"); break; }
                        float t = 0;
                        while (!Shows(text) && t < secs) { yield return null; t += Time.unscaledDeltaTime; }
                        Print((Shows(text) ? "until: found " : "until: timeout ") + text);
                        break;
                    }
                case "clipboard": GUIUtility.systemCopyBuffer = rest; break;
                case "quit": Application.Quit(); break;
                default: Print($"error: unknown command '{cmd}'"); break;
            }
        }

        /// <summary>
        /// Every active, enabled EventTrigger that listens for the event type receives it, wherever
        /// it sits on screen. Unity's EventSystem instead raycasts and sends a pointer event only
        /// to the object hit under the pointer, so a drag here can reach triggers that a real touch
        /// would miss.
        /// </summary>
        static void Send(EventTriggerType id, Vector2 at)
        {
            foreach (var t in Object.FindObjectsByType<EventTrigger>(FindObjectsSortMode.None))
                if (t != null && t.isActiveAndEnabled && t.Listens(id)) t.Send(id, new PointerEventData { position = at });
        }

        static bool Shows(string text) =>
            Live<TMP_Text>().Any(t => t.text.Contains(text)) || Live<TMP_InputField>().Any(f => f.text.Contains(text));

        static IEnumerable<T> Live<T>() where T : Behaviour => Object.FindObjectsByType<T>(FindObjectsSortMode.None).Where(c => c != null && c.isActiveAndEnabled);

        static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

        // The active control whose object's path ends with NAME; prints an error line and gives null when there is none or none can be used.
        static T Pick<T>(string name, string kind) where T : Selectable
        {
            var found = Live<T>().Where(c => { var p = PathOf(c.transform); return p == name || p.EndsWith("/" + name); }).ToList();
            if (found.Count == 0) { Print($"error: no {kind} '{name}'"); return null; }
            var usable = found.FirstOrDefault(c => c.CanBePressed());
            if (usable == null) Print($"error: {kind} '{name}' is not interactable");
            return usable;
        }

        static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "") + "\"";
        static string Num(float f) => f.ToString("0.###", Inv);

        public static string Screen()
        {
            var sb = new StringBuilder();
            void Visit(Transform t)
            {
                if (!t.gameObject.activeInHierarchy) return;
                string path = null;
                foreach (var c in t.GetComponents<Component>())
                {
                    string what = c switch
                    {
                        Behaviour b when !b.enabled => null,
                        TMP_Text x => "text " + Quote(x.text),
                        TMP_InputField f => "input " + Quote(f.text) + (f.CanBePressed() ? "" : " (not interactable)"),
                        Button b => "button" + (b.CanBePressed() ? "" : " (not interactable)"),
                        Slider s => $"slider {Num(s.value)} [{Num(s.minValue)}..{Num(s.maxValue)}]" + (s.CanBePressed() ? "" : " (not interactable)"),
                        Image i when i.type == Image.Type.Filled || i.fillAmount < 1 => "fill " + Num(i.fillAmount),
                        CanvasGroup g => "alpha " + Num(g.alpha),
                        _ => null
                    };
                    if (what != null) sb.Append(path ??= PathOf(t)).Append(": ").Append(what).Append('\n');
                }
                for (int i = 0; i < t.childCount; i++) Visit(t.GetChild(i));
            }
            foreach (var go in Engine.Findable())
                if (go != null && go.transform.parent == null) Visit(go.transform);
            return sb.ToString();
        }
    }
}
