using System.IO;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Writes the match to JSON files under Application.persistentDataPath and reads it back, all
    /// through RtsBootstrap.CaptureSaveData and RestoreSaveData. "LƯU GAME" and F5 write
    /// rts-save.json, F9 loads it; every AutosaveSeconds of running match time an autosave goes to
    /// the next of AutosaveSlots rotating files, and "TẢI AUTOSAVE MỚI NHẤT" loads the newest of
    /// them. Status is the line the HUD and the settings window show; F5 and F9 also show it on top.
    /// </summary>
    public sealed class GameSaveController : MonoBehaviour
    {
        const string SaveFileName = "rts-save.json";
        const string AutosaveFilePrefix = "rts-autosave-";
        const int AutosaveSlots = 3;
        /// <summary>
        /// Game time, so a paused match does not autosave. The first autosave comes this long
        /// after KHỞI BINH.
        /// </summary>
        const float AutosaveSeconds = 120f;

        RtsBootstrap bootstrap;
        float nextAutosave = -1f;
        int nextSlot = 1;

        public string Status { get; private set; } = "Sẵn sàng";
        /// <summary>
        /// The file of the last save or autosave that was written.
        /// </summary>
        public string LastSavePath { get; private set; }

        public void Initialize(RtsBootstrap worldBootstrap) { bootstrap = worldBootstrap; }

        private void Update()
        {
            if (RtsGameplayUiGate.InputAllowed && Input.GetKeyDown(KeyCode.F5)) { Save(); RtsTopNotification.Show(Status); }
            if (RtsGameplayUiGate.InputAllowed && Input.GetKeyDown(KeyCode.F9)) { Load(); RtsTopNotification.Show(Status); }
            if (!MatchRunning()) { nextAutosave = -1f; return; }
            if (nextAutosave < 0f) { nextAutosave = Time.time + AutosaveSeconds; return; }
            if (Time.time < nextAutosave) return;
            nextAutosave = Time.time + AutosaveSeconds;
            if (Write(AutosaveFilePrefix + nextSlot + ".json")) Status = "Autosave " + nextSlot + " • " + System.DateTime.Now.ToString("HH:mm:ss");
            nextSlot = nextSlot % AutosaveSlots + 1;
        }

        public bool Save()
        {
            if (!MatchRunning()) { Status = "Chưa có trận đang chạy để lưu"; return false; }
            if (!Write(SaveFileName)) return false;
            Status = "Đã lưu game • " + System.DateTime.Now.ToString("HH:mm:ss");
            return true;
        }

        /// <summary>
        /// Loads rts-save.json, the file that Save writes.
        /// </summary>
        public void Load()
        {
            string path = PathFor(SaveFileName);
            if (!File.Exists(path)) { Status = "Chưa có bản lưu " + SaveFileName; return; }
            LoadFile(path);
        }

        public void LoadLatestAutosave()
        {
            string latest = null; System.DateTime latestTime = System.DateTime.MinValue;
            for (int slot = 1; slot <= AutosaveSlots; slot++)
            {
                string path = PathFor(AutosaveFilePrefix + slot + ".json");
                if (!File.Exists(path)) continue;
                System.DateTime written = File.GetLastWriteTimeUtc(path);
                if (latest == null || written > latestTime) { latest = path; latestTime = written; }
            }
            if (latest == null) { Status = "Chưa có autosave"; return; }
            LoadFile(latest);
        }

        void LoadFile(string path)
        {
            if (bootstrap == null) { Status = "Chưa sẵn sàng để tải"; return; }
            try
            {
                RtsSaveData data = JsonUtility.FromJson<RtsSaveData>(File.ReadAllText(path));
                if (data == null || data.version != 1) { Status = "Bản lưu không hợp lệ: " + Path.GetFileName(path); return; }
                bootstrap.RestoreSaveData(data);
                Status = "Đã tải " + Path.GetFileName(path) + " • " + File.GetLastWriteTime(path).ToString("HH:mm:ss");
                Debug.Log("[Save] loaded " + path);
            }
            catch (System.Exception exception)
            {
                Status = "Tải thất bại: " + exception.Message;
                Debug.LogWarning("[Save] load failed • " + path + " • " + exception.Message);
            }
        }

        /// <summary>
        /// A match counts as running once started and confirmed by KHỞI BINH, until it ends.
        /// </summary>
        bool MatchRunning()
        {
            return bootstrap != null && GameFlowController.Instance != null && GameFlowController.Instance.IsStarted
                && FactionController.Instance != null && FactionController.Instance.IsConfirmed
                && (RtsMatchController.Instance == null || !RtsMatchController.Instance.IsFinished);
        }

        bool Write(string fileName)
        {
            string path = PathFor(fileName);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonUtility.ToJson(bootstrap.CaptureSaveData()));
                Debug.Log("[Save] wrote " + path);
                LastSavePath = path;
                return true;
            }
            catch (System.Exception exception)
            {
                Status = "Lưu thất bại: " + exception.Message;
                Debug.LogWarning("[Save] write failed • " + path + " • " + exception.Message);
                return false;
            }
        }

        static string PathFor(string fileName) { return Path.Combine(Application.persistentDataPath, fileName); }
    }
}
