/*
 * Backs a screen where the operator picks one of several items of type T for a pocket, shown over
 * a drawer image with an outlined region for that pocket. The constructor fills Items on the UI
 * thread, sets the starting message and mode, looks up the pocket's region in the database, and
 * builds three commands. SelectItemCommand passes the chosen item to the subclass.
 * ShowMultipleChoicesCommand leaves single-choice confirm mode. CancelCommand ends the screen with
 * a false result. Finish raises OnFinished and then calls the callback once, so every path out of
 * the screen reports through the same point.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using Common;
using ToolControlDatabase;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Toolbox
{
    public abstract class AbstractPickToolForPocket<T> : AbstractOverlayVM where T : IScreenObject
    {
        #region Data Members
        /// <summary>
        /// Mirrors SingleChoiceConfirmMode; set only through the property so that UserMessage
        /// follows it.
        /// </summary>
        private bool mSingleChoiceConfirmMode;
        /// <summary>
        /// The mode the screen starts in; the constructor applies it after the default message has
        /// been set.
        /// </summary>
        private readonly bool mDefaultToSingleChoiceMode;
        private Rectangle mRoiOutline;
        private IScreenObject mTopItem;
        private string mUserMessage;
        protected readonly IDeviceInfo mInfo;
        /// <summary>
        /// Result callback; Finish sets it to null after calling it, so it fires at most once.
        /// </summary>
        private Action<bool> mCallback;
        /// <summary>
        /// Equals mDefaultUserMessage when no single-choice message was passed, so switching modes
        /// then leaves the text unchanged.
        /// </summary>
        private readonly string mSingleChoiceUserMessage;
        private readonly string mDefaultUserMessage;
        #endregion Data Members

        #region Abstract Members      
        /// <summary>
        /// Called by SelectItemCommand with its command parameter cast directly to T.
        /// </summary>
        protected abstract void SelectItemCommandExecute(T selectedChoice);
        #endregion Abstract Members
        
        #region Properties        

        //this is being bound in control

        public ImageSource DrawerImageSource { get; }

        /// <summary>
        /// Toggling this property also swaps UserMessage between the single-choice text and the
        /// default text, and it raises a change notification on every set, even when the value is
        /// unchanged.
        /// </summary>
        public bool SingleChoiceConfirmMode
        {
            get { return mSingleChoiceConfirmMode; }
            set
            {
                mSingleChoiceConfirmMode = value;
                UserMessage = value ? mSingleChoiceUserMessage : mDefaultUserMessage;
                OnPropertyChanged(nameof(SingleChoiceConfirmMode));
            }
        }

        public Rectangle RoiOutline
        {
            get { return mRoiOutline; }
            set
            {
                mRoiOutline = value;
                OnPropertyChanged(nameof(RoiOutline));
            }
        }

        /// <summary>
        /// Assigned once, inside the UI-thread call in the constructor, and never replaced
        /// afterwards.
        /// </summary>
        public ObservableCollectionRange<T> Items { get; private set; }

        /// <summary>
        /// A change notification is raised only when a different reference is assigned, so setting
        /// the current item again does nothing.
        /// </summary>
        public IScreenObject TopItem
        {
            get { return mTopItem; }
            set
            {
                if (mTopItem != value)
                {
                    mTopItem = value;
                    OnPropertyChanged(nameof(TopItem));
                }
            }
        }

        public string UserMessage
        {
            get { return mUserMessage; }
            set { mUserMessage = value; OnPropertyChanged(nameof(UserMessage)); }
        }

        public string CancelButtonText { get; }

        #endregion Properties
        #region constructor
        public AbstractPickToolForPocket(List<T> choices, ImageSource drawerImage, IDeviceInfo info,
            string userMessage, string cancelButtonText, int initialPocketId,
            Action<bool> callback, bool defaultToSingleChoiceMode = false, string singleChoiceMessage = null)
            : base(info)
        {
            mInfo = info;
            DrawerImageSource = drawerImage;
            mCallback = callback;
            mDefaultToSingleChoiceMode = defaultToSingleChoiceMode;
            mDefaultUserMessage = userMessage;
            // This must be set before SingleChoiceConfirmMode is assigned below, because that
            // setter reads it.
            mSingleChoiceUserMessage = singleChoiceMessage ?? userMessage;                        
            // The collection is created through the UI-thread helper. Its callback sets TopItem to
            // the first of the items it is given, or to null when there are none.
            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() =>
            {
                Items = new ObservableCollectionRange<T>(choices, (items) =>
                {
                    TopItem = items.FirstOrDefault();
                });
            });
            
            UserMessage = userMessage;
            // This can overwrite the message set just above. With defaultToSingleChoiceMode true,
            // UserMessage ends up as the single-choice text.
            SingleChoiceConfirmMode = mDefaultToSingleChoiceMode;
            CancelButtonText = cancelButtonText;

            UpdateRoiForPocket(initialPocketId);



            // The cast to T throws if the view binds a parameter of another type. A null parameter
            // reaches the subclass only when T accepts null.
            SelectItemCommand = new AdvancedCommand(info.ErrorHandlerFactory,ConditionLocations.L_1069, HandlerType.Cancel)
            {
                ExecuteDelegate = (x) => SelectItemCommandExecute((T) x),
                CanExecuteDelegate = (x) => true
            };

            // Enabled only in single-choice mode. Running it turns the mode off, which restores
            // the default message and disables the command again.
            ShowMultipleChoicesCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.L_1070, HandlerType.Cancel)
            {
                ExecuteDelegate = (x) => SingleChoiceConfirmMode = false,
                CanExecuteDelegate = (x) => SingleChoiceConfirmMode
            };

            CancelCommand = new AdvancedCommand(info.ErrorHandlerFactory,ConditionLocations.L_1071, HandlerType.Cancel)
            {
                CanExecuteDelegate = (x) => CancelCommandCanExecute,
                ExecuteDelegate = (x) => CancelExecute()
            };
        }
        #endregion constructor
        /// <summary>
        /// Reads the stored region for the pocket on a short-lived database connection, then widens
        /// it for the visibility device before publishing it as RoiOutline. When no region is
        /// found, the outline becomes an empty rectangle at 0,0. Subclasses can call this to move
        /// the outline to another pocket.
        /// </summary>
        protected void UpdateRoiForPocket(int pocketId)
        {
            WcfRoi wcfRoi;
            using (DbConnection conn = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                conn.Open();
                wcfRoi = new ToolControlDatabase.Getters.WcfRoiGetter(conn).GetByPocketId(pocketId);
            }

            if (wcfRoi != null)
            {
                wcfRoi.ExpandForVisibilityDevice();
                RoiOutline = new Rectangle(wcfRoi.X, wcfRoi.Y, wcfRoi.Width, wcfRoi.Height);
            }
            else
                RoiOutline = new Rectangle(0, 0, 0, 0);
        }

        /// <summary>
        /// Subclasses override this to block cancelling. The base class always allows it.
        /// </summary>
        public virtual bool CancelCommandCanExecute => true;

        private void CancelExecute()
        {
            Finish(false);
        }

        /// <summary>
        /// OnFinished runs before the callback. Repeat calls still run OnFinished, but the callback
        /// fires only the first time, because it is cleared afterwards.
        /// </summary>
        protected virtual void Finish(bool successfulFinish)
        {
            OnFinished();
            mCallback?.Invoke(successfulFinish);
            mCallback = null;

        }

        #region Commands
        public ICommand SelectItemCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand ShowMultipleChoicesCommand { get; }
        #endregion Commands


    }
}
