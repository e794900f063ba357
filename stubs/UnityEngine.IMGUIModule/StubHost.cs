// Stands in for the Unity player that runs a game executable: the host program (stubs/Game) and tests drive the engine through it.
// Not a Unity API. Input is queued and delivered one item per frame (Input state in Update, then the IMGUI event in OnGUI).
// The screen it reports is what the last OnGUI pass drew, then the texts the UI components show.
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class StubHost
    {
        sealed class Pending { public EventType Type; public KeyCode Key; public char Character; public Vector2 Mouse, Wheel; }

        static readonly Queue<Pending> s_Queue = new Queue<Pending>();
        static List<string> s_Screen = new List<string>();

        public static string DataPath { get => Application.s_DataPath; set => Application.s_DataPath = value; }
        public static string PersistentDataPath
        {
            get => Application.s_PersistentDataPath;
            set { Application.s_PersistentDataPath = value; PlayerPrefs.Reset(); Application.OpenLog(); }
        }
        public static string ProductName { get => Application.s_ProductName; set => Application.s_ProductName = value; }
        public static bool QuitRequested => Application.s_QuitRequested;

        public static void KeyDown(KeyCode key) => s_Queue.Enqueue(new Pending { Type = EventType.KeyDown, Key = key });
        public static void KeyUp(KeyCode key) => s_Queue.Enqueue(new Pending { Type = EventType.KeyUp, Key = key });
        public static void Click(float x, float y)
        {
            s_Queue.Enqueue(new Pending { Type = EventType.MouseDown, Mouse = new Vector2(x, y) });
            s_Queue.Enqueue(new Pending { Type = EventType.MouseUp, Mouse = new Vector2(x, y) });
        }
        // Press at the first point, one drag event to the second, release there.
        public static void Drag(float x1, float y1, float x2, float y2)
        {
            s_Queue.Enqueue(new Pending { Type = EventType.MouseDown, Mouse = new Vector2(x1, y1) });
            s_Queue.Enqueue(new Pending { Type = EventType.MouseDrag, Mouse = new Vector2(x2, y2) });
            s_Queue.Enqueue(new Pending { Type = EventType.MouseUp, Mouse = new Vector2(x2, y2) });
        }
        // A wheel turn at the pointer: IMGUI's delta.y (positive scrolls down); the Input System's scroll has up positive.
        public static void ScrollWheel(float delta) => s_Queue.Enqueue(new Pending { Type = EventType.ScrollWheel, Wheel = new Vector2(0f, delta) });
        public static void TypeText(string text)
        {
            foreach (char c in text) s_Queue.Enqueue(new Pending { Type = EventType.KeyDown, Character = c });
        }
        public static void LoadScene(string name) => SceneManager.Load(name);
        public static IReadOnlyList<string> Screen() => s_Screen.AsReadOnly();

        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Event input = null;
            if (s_Queue.Count > 0)
            {
                var p = s_Queue.Dequeue();
                Vector2 delta = p.Wheel;
                switch (p.Type)
                {
                    case EventType.KeyDown: if (p.Key != KeyCode.None) Input.Press(p.Key); break;
                    case EventType.KeyUp: Input.Release(p.Key); break;
                    case EventType.MouseDown: Input.s_Mouse = p.Mouse; Input.s_MouseDown.Add(0); break;
                    case EventType.MouseUp: Input.s_Mouse = p.Mouse; break;
                    case EventType.MouseDrag: delta = p.Mouse - Input.s_Mouse; Input.s_Mouse = p.Mouse; break;
                    case EventType.ScrollWheel: InputSystem.Mouse.current.scroll.m_Value = -p.Wheel; break;
                }
                input = NewEvent(p.Type);
                input.delta = delta;
                input.keyCode = p.Key;
                input.character = p.Character;
            }

            PlayerLoop.BeginFrame(deltaTime);
            // Only one Layout pass runs before both the input event and Repaint here, unlike
            // Unity, which sends a Layout event to OnGUI ahead of each event it delivers.
            GuiPass(NewEvent(EventType.Layout));
            if (input != null) GuiPass(input);
            var drawn = new List<string>();
            GUI.s_Drawn = drawn;
            GuiPass(NewEvent(EventType.Repaint));
            GUI.s_Drawn = null;
            drawn.AddRange(UIText());
            s_Screen = drawn;
            if (input != null && input.rawType == EventType.MouseUp) GUIUtility.hotControl = 0;
            PlayerLoop.EndFrame();
            Input.EndFrame();
        }

        // The texts the UI components show (uGUI and TextMeshPro), at their rects.
        static IEnumerable<string> UIText()
        {
            foreach (var g in Object.FindObjectsOfType<UI.Graphic>())
            {
                string text = g.GetType().GetProperty("text")?.GetValue(g) as string;
                if (!(g.transform is RectTransform rt) || string.IsNullOrEmpty(text)) continue;
                Vector2 size = rt.sizeDelta;
                yield return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0},{1:0},{2:0},{3:0} UI {4}",
                    rt.position.x - size.x * rt.pivot.x, UnityEngine.Screen.height - rt.position.y - size.y * (1 - rt.pivot.y), size.x, size.y, text);
            }
        }

        /// <summary>
        /// Every MouseDown gets a clickCount of 1, so a quick second click also reports 1 here,
        /// unlike Unity, which counts it as a double click and reports 2.
        /// </summary>
        static Event NewEvent(EventType type) => new Event(type)
        {
            m_ScreenMouse = Input.s_Mouse,
            shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift),
            control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl),
            alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.AltGr),
            command = Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand),
            clickCount = type == EventType.MouseDown ? 1 : 0,
        };

        static void GuiPass(Event e)
        {
            Event.current = e;
            PlayerLoop.OnGUI();
            Event.current = null;
        }

        public static void Reset()
        {
            PlayerLoop.Reset();
            SceneManager.Reset();
            Time.Reset();
            Input.Reset();
            Application.Reset();
            PlayerPrefs.Reset();
            s_Queue.Clear();
            s_Screen = new List<string>();
            GUIUtility.hotControl = GUIUtility.keyboardControl = 0;
            GUIUtility.systemCopyBuffer = "";
        }

        static StubHost() => PlayerLoop.BeforeOnGUI = GUI.Begin;
    }
}
