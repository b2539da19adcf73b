using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Common;
using Common.Timers;
using Microsoft.Practices.Composite.Events;
using Microsoft.Practices.Composite.Presentation.Events;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Sound
{
    /// <summary>
    /// Plays the sounds a display asks for (<see cref="SoundRequestEvent"/>), one after another on
    /// a thread of its own. Each sound is the wav file of its name in the Sounds folder of the
    /// program, played with System.Media.SoundPlayer on Windows; elsewhere, or when the file is
    /// missing, the sound is only logged. Repeating sounds ("nags") repeat until a
    /// <see cref="SoundStopNagRequestEvent"/> for them, and only while nagging is on: as set by
    /// <see cref="ChangeNagSetting"/>, or else as the display's alert level says (Demanding).
    /// </summary>
    public class SoundManager : IDisposable
    {
        /// <summary>The folder of the sound files, in the program's folder.</summary>
        public const string SOUNDS_FOLDER = "Sounds";

        private const int LOOP_INTERVAL_MSECS = 3_000;
        private const int NAG_INTERVAL_MSECS = 15_000;

        private static readonly (SoundFiles First, int Count, string Prefix, string Suffix)[] mNumberedBlocks =
        {
            (SoundFiles.Drawer1Audit, 20, "Drawer", "Audit"),
            (SoundFiles.DrawerOpenBadScan1, 20, "DrawerOpenBadScan", ""),
            (SoundFiles.FRToolboxIncorrectAtClose, 20, "FRToolboxIncorrectAtClose", ""),
            (SoundFiles.FRSystemUpdateSigTrainingAgain, 20, "FRSystemUpdateSigTrainingAgain", ""),
            (SoundFiles.ToolCount1, 484, "ToolCount", ""),
        };

        private readonly IEventAggregator mEventManager;
        private readonly Func<AudioAlertLevel> mNagLevel;
        private readonly string mSoundsDirectory;
        private readonly BlockingCollection<SoundInfo> mQueue = new BlockingCollection<SoundInfo>();
        private readonly Dictionary<SoundFiles, RepeatingTimer> mNags = new Dictionary<SoundFiles, RepeatingTimer>();
        private readonly Thread mPlayThread;
        private bool? mNagSetting;

        //---------------------------------------------------------------------------------------------
        /// <param name="eventManager">The display's events, whose sound requests this plays.</param>
        /// <param name="nagLevel">The display's alert level, read whenever a nag starts.</param>
        public SoundManager(IEventAggregator eventManager, Func<AudioAlertLevel> nagLevel)
        {
            mEventManager = eventManager;
            mNagLevel = nagLevel;
            mSoundsDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SOUNDS_FOLDER);

            mPlayThread = new Thread(PlayQueuedSounds) { IsBackground = true, Name = "Sound" };
            mPlayThread.Start();

            mEventManager.GetEvent<SoundRequestEvent>().Subscribe(OnSoundRequest, ThreadOption.PublisherThread, true);
            mEventManager.GetEvent<SoundStopNagRequestEvent>().Subscribe(OnStopNagRequest, ThreadOption.PublisherThread, true);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Turns nagging on or off for good (until changed again), whatever the alert level says.
        /// Turning it off stops every repeating sound.
        /// </summary>
        public void ChangeNagSetting(bool nagEnabled)
        {
            Log.Write($"Sound nagging {(nagEnabled ? "enabled" : "disabled")}");
            mNagSetting = nagEnabled;
            if (!nagEnabled)
            {
                StopAllNags();
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether repeating sounds repeat.</summary>
        public bool IsNagEnabled => mNagSetting ?? (mNagLevel?.Invoke() == AudioAlertLevel.Demanding);

        //---------------------------------------------------------------------------------------------
        public void Dispose()
        {
            mEventManager.GetEvent<SoundRequestEvent>().Unsubscribe(OnSoundRequest);
            mEventManager.GetEvent<SoundStopNagRequestEvent>().Unsubscribe(OnStopNagRequest);
            StopAllNags();
            mQueue.CompleteAdding();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The wav file name of a sound (no folder), or null for a sound without a file (None,
        /// Silence, amsfNone, NoFile).
        /// </summary>
        public static string GetFileName(SoundFiles sound)
        {
            if (IsSilent(sound) || sound == SoundFiles.NoFile)
            {
                return null;
            }
            foreach (var block in mNumberedBlocks)
            {
                int offset = (int)sound - (int)block.First;
                if (offset > 0 && offset < block.Count)
                {
                    return $"{block.Prefix}{offset + 1}{block.Suffix}.wav";
                }
            }
            return sound + ".wav";
        }

        //---------------------------------------------------------------------------------------------
        private static bool IsSilent(SoundFiles sound)
        {
            return sound == SoundFiles.None || sound == SoundFiles.Silence || sound == SoundFiles.amsfNone;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// A silent sound clears the sounds still waiting; a repeating sound starts its nag (once
        /// per sound) when nagging is on and otherwise plays once; any other sound is queued.
        /// </summary>
        private void OnSoundRequest(SoundInfo info)
        {
            if (info == null)
            {
                return;
            }
            if (IsSilent(info.Sound))
            {
                while (mQueue.TryTake(out _))
                {
                }
                return;
            }
            if (info.Options != SoundInfo.PlayOptions.None && IsNagEnabled)
            {
                StartNag(info);
            }
            Enqueue(info);
        }

        //---------------------------------------------------------------------------------------------
        private void OnStopNagRequest(SoundFiles sound)
        {
            lock (mNags)
            {
                if (mNags.TryGetValue(sound, out RepeatingTimer timer))
                {
                    mNags.Remove(sound);
                    timer.Dispose();
                    Log.Write($"Sound nag stopped: {sound}");
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        private void StartNag(SoundInfo info)
        {
            lock (mNags)
            {
                if (mNags.ContainsKey(info.Sound))
                {
                    return;
                }
                int interval = info.Options == SoundInfo.PlayOptions.LoopSound ? LOOP_INTERVAL_MSECS : NAG_INTERVAL_MSECS;
                var timer = new RepeatingTimer(() => Enqueue(info), interval);
                mNags.Add(info.Sound, timer);
                timer.Start();
                Log.Write($"Sound nag started: {info.LogInfo()} every {interval} ms");
            }
        }

        //---------------------------------------------------------------------------------------------
        private void StopAllNags()
        {
            lock (mNags)
            {
                foreach (RepeatingTimer timer in mNags.Values)
                {
                    timer.Dispose();
                }
                mNags.Clear();
            }
        }

        //---------------------------------------------------------------------------------------------
        private void Enqueue(SoundInfo info)
        {
            if (!mQueue.IsAddingCompleted)
            {
                try
                {
                    mQueue.Add(info);
                }
                catch (InvalidOperationException)
                {
                    // Disposed between the check and the add.
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        private void PlayQueuedSounds()
        {
            foreach (SoundInfo info in mQueue.GetConsumingEnumerable())
            {
                try
                {
                    Play(info);
                }
                catch (Exception ex)
                {
                    Log.Write(Log.Type.Warning, $"Sound {info.LogInfo()} failed: {ex.Message}");
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        private void Play(SoundInfo info)
        {
            string fileName = GetFileName(info.Sound);
            string path = fileName == null ? null : Path.Combine(mSoundsDirectory, fileName);
            if (path == null || !File.Exists(path))
            {
                Log.Write($"Sound {info.LogInfo()}{(path == null ? "" : " (no file " + path + ")")}");
                return;
            }
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                Log.Write($"Sound {info.LogInfo()} (no sound output here: {path})");
                return;
            }
            Log.Write(Log.Type.Verbose, $"Sound {info.LogInfo()}");
            using (var player = new System.Media.SoundPlayer(path))
            {
                player.PlaySync();
            }
        }
    }
}
