using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Common;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// The overlays of one display, as a stack: the last launched is on top and is the one the
    /// user sees and answers (<see cref="CurrentOverlay"/>); when it finishes, the one below shows
    /// again. The main window binds a ContentControl over its main content to
    /// <see cref="CurrentOverlay"/> (views are found by <see cref="OverlayViewSelector"/>) and may
    /// bind <see cref="Overlays"/> to show the whole stack. The stack itself may be changed from any
    /// thread; the bound collection follows it on the UI thread.
    /// </summary>
    public class OverlayManager : NotifyPropertyChangedBase
    {
        private readonly object mLock = new object();
        private readonly List<AbstractOverlayVM> mStack = new List<AbstractOverlayVM>();
        private readonly ObservableCollection<AbstractOverlayVM> mShownOverlays = new ObservableCollection<AbstractOverlayVM>();

        //---------------------------------------------------------------------------------------------
        public OverlayManager()
        {
            Overlays = new ReadOnlyObservableCollection<AbstractOverlayVM>(mShownOverlays);
        }

        /// <summary>The overlays shown, bottom first (changed on the UI thread).</summary>
        public ReadOnlyObservableCollection<AbstractOverlayVM> Overlays { get; }

        /// <summary>The overlay on top, or null when none is shown.</summary>
        public AbstractOverlayVM CurrentOverlay
        {
            get
            {
                lock (mLock)
                {
                    return mStack.Count == 0 ? null : mStack[mStack.Count - 1];
                }
            }
        }

        /// <summary>Whether any overlay holds changes that closing it would lose.</summary>
        public bool IsChanged
        {
            get
            {
                return Snapshot().Any(overlay => overlay.IsChanged);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The overlay manager of a display, or null when the display shows no overlays.</summary>
        public static OverlayManager For(IDisplayManagerInfo info)
        {
            return (info as AbstractDisplayManagerInfo)?.Overlay;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether an overlay other than <paramref name="ignoredOverlay"/> is shown.</summary>
        public bool IsShowing(AbstractOverlayVM ignoredOverlay = null)
        {
            return Snapshot().Any(overlay => overlay != ignoredOverlay);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Finishes every overlay, top first, with <paramref name="finishType"/> (as on logout,
        /// when no screen of the last user may stay up).
        /// </summary>
        public void ClearAllOverlays(OverlayFinishTypes finishType)
        {
            List<AbstractOverlayVM> overlays = Snapshot();
            if (overlays.Count > 0)
            {
                Log.Write($"Clearing {overlays.Count} overlay(s): {finishType}");
            }
            for (int i = overlays.Count - 1; i >= 0; i--)
            {
                overlays[i].HardCancel(finishType);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Puts the overlay on top (once).</summary>
        internal void Show(AbstractOverlayVM overlay)
        {
            lock (mLock)
            {
                if (mStack.Contains(overlay))
                {
                    return;
                }
                mStack.Add(overlay);
            }
            Log.Write($"Overlay shown: {overlay.GetType().Name}");
            OnStackChanged();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Takes the overlay off the stack, wherever it is.</summary>
        internal void Remove(AbstractOverlayVM overlay)
        {
            lock (mLock)
            {
                if (!mStack.Remove(overlay))
                {
                    return;
                }
            }
            OnStackChanged();
        }

        //---------------------------------------------------------------------------------------------
        private List<AbstractOverlayVM> Snapshot()
        {
            lock (mLock)
            {
                return mStack.ToList();
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Brings the bound collection in line with the stack, on the UI thread.</summary>
        private void OnStackChanged()
        {
            ThreadHelper.LaunchOnUIThreadNoExceptionHandlingAsync(() =>
            {
                List<AbstractOverlayVM> overlays = Snapshot();
                for (int i = mShownOverlays.Count - 1; i >= 0; i--)
                {
                    if (!overlays.Contains(mShownOverlays[i]))
                    {
                        mShownOverlays.RemoveAt(i);
                    }
                }
                for (int i = 0; i < overlays.Count; i++)
                {
                    if (i >= mShownOverlays.Count)
                    {
                        mShownOverlays.Add(overlays[i]);
                    }
                    else if (mShownOverlays[i] != overlays[i])
                    {
                        mShownOverlays.Insert(i, overlays[i]);
                    }
                }
                OnPropertyChanged(nameof(CurrentOverlay));
                OnPropertyChanged(nameof(IsChanged));
            });
        }
    }
}
