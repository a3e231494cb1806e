// Stand-in for the Unity engine: UI texts and input fields, and the TextMesh Pro ones (text only, nothing drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public virtual string text { get; set; } = "";
    }

    public class InputField : MonoBehaviour
    {
        private string value = "";
        public OnChangeEvent onValueChanged = new OnChangeEvent();

        // Setting a different text raises onValueChanged with it.
        public string text
        {
            get => value;
            set
            {
                string next = value ?? "";
                if (next != this.value)
                {
                    this.value = next;
                    onValueChanged.Invoke(next);
                }
            }
        }

        // Runtime listeners stay with this field; persistent ones (target + method, as the editor saves them)
        // are copied by Instantiate and pointed at the copied target.
        public class OnChangeEvent : Cloner.IRemappable
        {
            private readonly List<Action<string>> listeners = new List<Action<string>>();
            private readonly List<KeyValuePair<Object, string>> persistent = new List<KeyValuePair<Object, string>>();

            public void AddListener(Action<string> call) => listeners.Add(call);
            public void AddPersistentListener(Object target, string methodName) => persistent.Add(new KeyValuePair<Object, string>(target, methodName));

            public void Invoke(string value)
            {
                foreach (KeyValuePair<Object, string> call in persistent.ToArray())
                {
                    if (call.Key != null)
                    {
                        EngineLoop.Call(call.Key, call.Value, value);
                    }
                }
                foreach (Action<string> call in listeners.ToArray())
                {
                    call(value);
                }
            }

            object Cloner.IRemappable.CopyWith(Func<object, object> map)
            {
                OnChangeEvent copy = new OnChangeEvent();
                persistent.ForEach(p => copy.persistent.Add(new KeyValuePair<Object, string>((Object)map(p.Key), p.Value)));
                return copy;
            }
        }
    }
}

namespace TMPro
{
    using UnityEngine;

    public class TMP_Text : MonoBehaviour
    {
        public virtual string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}
