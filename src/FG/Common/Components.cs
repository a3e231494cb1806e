using System.Collections.Generic;
using UnityEngine;

namespace FG.Common
{
    /// <summary>
    /// Marks a spawn point of a level.
    /// </summary>
    public class MultiplayerStartingPosition : MonoBehaviour
    {
    }

    /// <summary>
    /// Marks the object that takes input on consoles without the input plugin's devices.
    /// </summary>
    public class SwitchInputFallback : MonoBehaviour
    {
    }

    public class RewiredManager : MonoBehaviour
    {
        public void SetActiveMap(int playerId, int mapId)
        {
            Debug.Log($"[RewiredManager] Player {playerId} uses map {mapId}");
        }
    }

    /// <summary>
    /// Texts by key, read from the "key=text" lines of a TextAsset in Resources; an unknown key gives the key.
    /// </summary>
    public class LocalisedStrings : MonoBehaviour
    {
        [SerializeField]
        private string _resourceName = "LocalisedStrings";

        private Dictionary<string, string> _strings;

        public string GetString(string key, params object[] args)
        {
            if (_strings == null)
            {
                _strings = new Dictionary<string, string>();
                TextAsset asset = Resources.Load<TextAsset>(_resourceName);
                foreach (string line in asset.text.Split('\n'))
                {
                    int split = line.IndexOf('=');
                    if (split > 0)
                    {
                        _strings[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                    }
                }
            }
            string text = key != null && _strings.TryGetValue(key, out string value) ? value : key;
            return args.Length > 0 ? string.Format(text, args) : text;
        }
    }

    public class PartyPlatformServiceBase
    {
        public enum MemberLoginState
        {
            LoggedIn,
            LoggedOut
        }
    }

    public static class MobileNativeUtils
    {
        public static void CopyTextToClipboard(string text)
        {
            GUIUtility.systemCopyBuffer = text;
        }

        /// <summary>
        /// The share sheet is the device's; with no device here the request is logged.
        /// </summary>
        public static void OpenNativeSharingUI(string message, string subject)
        {
            Debug.Log($"[MobileNativeUtils] Share sheet: subject \"{subject}\", message \"{message}\"");
        }
    }
}

namespace FG.Common.ViewModels
{
    public abstract class PopupViewModel : Rennelor.Tools.MVVM.ViewModel
    {
        public abstract void SetData(object data);

        public abstract void Cleanup();

        protected void OnClose()
        {
            MIVAREX.Utility.Singleton<FGClient.GlobalGameStateClient>.Instance.ScreenManager.ClosePopup(this);
        }
    }
}

namespace Rennelor.Tools.MVVM
{
    public class ViewModel : MonoBehaviour
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
