using System;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// A message telling the user what went wrong: the condition's code and details and where it
    /// happened. It plays the error sound when shown.
    /// </summary>
    public class ErrorMessageOverlayVM : MessageOverlayVM
    {
        //---------------------------------------------------------------------------------------------
        public ErrorMessageOverlayVM(ConditionInfo condition, IDisplayManagerInfo info, Action callback = null)
            : base(condition?.DisplayString() ?? string.Empty, info, callback)
        {
            Condition = condition;
        }

        //---------------------------------------------------------------------------------------------
        public ErrorMessageOverlayVM(ToolControlException exception, IDisplayManagerInfo info, Action callback = null)
            : this(exception?.Condition, info, callback)
        {
        }

        /// <summary>What went wrong.</summary>
        public ConditionInfo Condition { get; }

        //---------------------------------------------------------------------------------------------
        public override void Activate()
        {
            Info?.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.Error));
            base.Activate();
        }
    }
}
