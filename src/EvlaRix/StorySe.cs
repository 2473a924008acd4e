/*
 * Plays one-shot story sound effects loaded from files at runtime. Play starts PlayCo on a lazily
 * created singleton, and PlayCo waits on Load, which searches StoryData.SeDir for the key with
 * each extension in StoryData.SeExts order, loads the first match through UnityWebRequest and
 * caches it by key. Failures are reported through LastError and a null callback, so nothing plays.
 */
using UnityEngine;
using UnityEngine.Networking;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

namespace EvlaRix
{
    /// <summary>台詞の演出音。</summary>
    public class StorySe : MonoBehaviour
    {
        static StorySe inst;
        static readonly Dictionary<string, AudioClip> cache = new Dictionary<string, AudioClip>();
        AudioSource src;

        /// <summary>最後に鳴らした／鳴らそうとした演出音と、最後の読み込みエラー</summary>
        public static string LastPlayed, LastError;

        static StorySe I
        {
            get
            {
                // Created on first use and kept across scene loads, so running coroutines survive
                // scene changes.
                if (inst == null)
                {
                    var go = new GameObject("StorySe");
                    DontDestroyOnLoad(go);
                    inst = go.AddComponent<StorySe>();
                    inst.src = go.AddComponent<AudioSource>();
                    inst.src.playOnAwake = false;
                }
                return inst;
            }
        }

        /// <summary>key の演出音を再生する。ファイルが無い・形式が読めないときは静かに黙る。</summary>
        public static void Play(string key, float vol = 1f)
        {
            if (string.IsNullOrEmpty(key)) return;
            I.StartCoroutine(I.PlayCo(key, vol));
        }

        /// <summary>クリップを読む。決められた拡張子を順に当たる。</summary>
        public static IEnumerator Load(string key, System.Action<AudioClip> done)
        {
            // A cached clip that Unity has destroyed compares equal to null and is reloaded.
            if (cache.TryGetValue(key, out var cached) && cached != null) { done?.Invoke(cached); yield break; }
            string path = null;
            AudioType type = AudioType.UNKNOWN;
            foreach (var ext in StoryData.SeExts)
            {
                var p = Path.Combine(StoryData.SeDir, key + ext);
                if (!File.Exists(p)) continue;
                path = p;
                // Any extension other than .wav or .ogg is requested as MPEG.
                type = ext == ".wav" ? AudioType.WAV : ext == ".ogg" ? AudioType.OGGVORBIS : AudioType.MPEG;
                break;
            }
            if (path == null) { LastError = "ファイルが無い：" + key; done?.Invoke(null); yield break; }
            AudioClip clip;
            // The local path is turned into a file URI for UnityWebRequest.
            using (var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    LastError = key + "：" + req.error; done?.Invoke(null); yield break;
                }
                clip = DownloadHandlerAudioClip.GetContent(req);
            }
            // A zero-length clip counts as an unreadable format and is not cached.
            if (clip == null || clip.length <= 0f) { LastError = key + "：読み込めない形式"; done?.Invoke(null); yield break; }
            cache[key] = clip;
            done?.Invoke(clip);
        }

        IEnumerator PlayCo(string key, float vol)
        {
            if (App.I != null && App.I.AutoTest)
                SFX.TestLog.Add($"{Time.unscaledTime:0.00} story_se:{key}");
            AudioClip clip = null;
            // Runs Load as a nested coroutine; the callback stores the clip before this one
            // resumes.
            yield return Load(key, c => clip = c);
            if (clip == null) yield break;
            // LastPlayed is set even when sound effects are disabled.
            LastPlayed = key;
            if (!SFX.Enabled) yield break;
            src.PlayOneShot(clip, SFX.Volume * vol);
            if (PvAudio.On) PvAudio.OneShot(clip, null, SFX.Volume * vol);
        }
    }
}
