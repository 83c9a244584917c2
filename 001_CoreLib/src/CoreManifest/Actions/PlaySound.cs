/*
 * Plays a sound by passing SoundFile to a callback supplied by the host application. PerformAction
 * and PerformTestAlert throw when no callback is set. PerformStart also plays the sound, but skips
 * it quietly when no callback is set.
 */
using System;
using Seldevel;
using Seldevel.Settings;
using Seldevel.Common;
using Seldevel.Model;

namespace Seldevel.Alerts.Actions
{
    public class PlaySound : AlertAction
    {
        public PlaySound() { }

        public override string TypeID
        {
            get { return "PlaySound"; }
        }
        public override string TypeName
        {
            get { return "Play Sound"; }
        }

        [SettingAttribute("buzzer.mp3", ProductOS.NotSpecified)]
        public string SoundFile { get; set; }

        public delegate void HandleSoundCallbackDelegate(string soundFilePath);
        /// <summary>
        /// Hidden from the settings UI. It must be assigned before the action performs or is
        /// tested, or DoPlay throws.
        /// </summary>
        [MetaUI.MetaSettingIgnore]
        public HandleSoundCallbackDelegate HandleSoundCallback { get; set; }

        private void CheckHandlerSet()
        {
            if (HandleSoundCallback == null)
            {
                throw new Exception("Play Sound Alert Action's sound playing stub is missing.");
            }
        }

        /// <summary>
        /// The sound plays on the desktop clients: the alert raises the action to them.
        /// </summary>
        public override bool ClientSide => true;

        protected override void PerformStart()
        {
            // Plays the sound once when the action starts, and does nothing if no callback has
            // been assigned.
            this.HandleSoundCallback?.Invoke(SoundFile);
        }

        public override void PerformAction(CoreLib.DatabaseFactory state, bool didChange, ITraceEventArgs traceEventArgs)
        {
            LastPerformResultDescription = $"Play Sound Invoked: {SoundFile}";
            DoPlay();
        }

        /// <summary>
        /// Checks for the callback first, so a missing callback raises a descriptive exception
        /// instead of a null-reference error.
        /// </summary>
        private void DoPlay()
        {
            CheckHandlerSet();

            this.HandleSoundCallback(SoundFile);
        }

        public override string PerformTestAlert()
        {
            DoPlay();
            return null;
        }

        protected override void PerformStop()
        {
        }
    }
}
