using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Common;
using ToolControlGUI.Shared;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlGUI
{
    /// <summary>
    /// Runs work off the calling thread for the screens and the hardware layers, and brings work
    /// back to the UI thread. The UI thread is the dispatcher of the WPF Application when there is
    /// one; without an Application (a test, or before the window exists) "on the UI thread" runs
    /// the work inline on the calling thread.
    /// </summary>
    public static class ThreadHelper
    {
        private static bool mWpfUnavailable;

        //---------------------------------------------------------------------------------------------
        /// <summary>Runs the action on a worker thread; an exception it throws is logged.</summary>
        public static Task BackgroundTaskWithExceptionLoggingAsync(Action action)
        {
            return Task.Run(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            });
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Runs the action on a worker thread. An exception it throws is logged and handed to
        /// <paramref name="errorCallback"/> as the condition it carries (a ToolControlException) or
        /// as an exception condition at <paramref name="location"/>.
        /// </summary>
        public static Task BackgroundTaskWithErrorCallback(ConditionLocations location, Action<ConditionInfo> errorCallback, Action action)
        {
            return Task.Run(() => ExceptionHelper.ExceptionHandlerErrorCallback(location, errorCallback, action));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Runs the action on a worker thread. An exception it throws is logged and shown to the user
        /// as an error message overlay on <paramref name="info"/>; <paramref name="errorCallback"/>
        /// then runs.
        /// </summary>
        public static Task BackgroundTaskWithDisplayHandler(ConditionLocations location, IDisplayManagerInfo info, Action backgroundWork, Action errorCallback = null)
        {
            return Task.Run(() => ExceptionHelper.ExceptionDisplayHandler(location, info, backgroundWork, errorCallback));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Queues the action on the UI thread and returns at once; without a UI thread it runs
        /// inline. An exception it throws is not caught here (on the UI thread it reaches the
        /// dispatcher's unhandled-exception handling).
        /// </summary>
        public static void LaunchOnUIThreadNoExceptionHandlingAsync(Action action)
        {
            Dispatcher dispatcher = GetUiDispatcher();
            if (dispatcher == null)
            {
                action();
            }
            else
            {
                dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Queues the action on the UI thread and returns at once; an exception it throws is logged
        /// and shown as an error message overlay on <paramref name="info"/>.
        /// </summary>
        public static void LaunchOnUIThreadWithDisplayHandler(ConditionLocations location, IDisplayManagerInfo info, Action action)
        {
            LaunchOnUIThreadNoExceptionHandlingAsync(() => ExceptionHelper.ExceptionDisplayHandler(location, info, action));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Runs the action on the UI thread and waits for it; an exception it throws is rethrown on
        /// the calling thread.
        /// </summary>
        public static void LaunchOnUIThreadWithExceptionsOnCallingThread(Action action)
        {
            LaunchOnUIThreadWithExceptionsOnCallingThread<object>(() =>
            {
                action();
                return null;
            });
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Runs the function on the UI thread, waits for it and returns its result; an exception it
        /// throws is rethrown on the calling thread.
        /// </summary>
        public static T LaunchOnUIThreadWithExceptionsOnCallingThread<T>(Func<T> function)
        {
            Dispatcher dispatcher = GetUiDispatcher();
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                return function();
            }

            T result = default;
            Exception error = null;
            dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    result = function();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            }));
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
            return result;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Makes <paramref name="item"/> the current item of the view, on the UI thread.</summary>
        public static void MoveCurrentToOnUIThread(ICollectionView view, object item)
        {
            LaunchOnUIThreadWithExceptionsOnCallingThread(() => view?.MoveCurrentTo(item));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Re-sorts and re-filters the view, on the UI thread.</summary>
        public static void RefreshOnUIThread(ICollectionView view)
        {
            LaunchOnUIThreadWithExceptionsOnCallingThread(() => view?.Refresh());
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Asks every command to re-evaluate whether it can execute (the buttons bound to them
        /// enable or disable), on the UI thread.
        /// </summary>
        public static void RefreshCommandCanExecute()
        {
            LaunchOnUIThreadNoExceptionHandlingAsync(AdvancedCommand.RaiseCanExecuteChangedForAll);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Ends the program. A clean shutdown closes the WPF Application on its UI thread (its
        /// windows close and its exit handlers run); otherwise, or without an Application, the log
        /// is flushed and the process exits at once.
        /// </summary>
        public static void ShutdownApplication(bool cleanShutdown = false)
        {
            Log.Write($"Shutting down the application (clean: {cleanShutdown})");
            Log.Flush();
            if (cleanShutdown && GetUiDispatcher() != null)
            {
                LaunchOnUIThreadNoExceptionHandlingAsync(ShutdownWpfApplication);
            }
            else
            {
                Environment.Exit(0);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Makes the language the culture of the screens: of threads started from now on, and of the
        /// calling thread unless <paramref name="onlyNewThreads"/> is set.
        /// </summary>
        public static void SetGuiCulture(Languages language, bool onlyNewThreads = false)
        {
            CultureInfo culture = CultureInfo.GetCultureInfo(GetCultureName(language));
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            if (!onlyNewThreads)
            {
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;
            }
            Log.Write($"GUI culture set to {culture.Name}");
        }

        //---------------------------------------------------------------------------------------------
        private static string GetCultureName(Languages language)
        {
            switch (language)
            {
                case Languages.English:
                default:
                    return "en-US";
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The dispatcher of the WPF Application, or null when there is no Application or WPF itself
        /// is missing (Mono has WindowsBase but not PresentationFramework).
        /// </summary>
        internal static Dispatcher GetUiDispatcher()
        {
            if (mWpfUnavailable)
            {
                return null;
            }
            try
            {
                return GetApplicationDispatcher();
            }
            catch (Exception ex) when (ex is System.IO.FileNotFoundException || ex is TypeLoadException)
            {
                mWpfUnavailable = true;
                return null;
            }
        }

        //---------------------------------------------------------------------------------------------
        // Kept apart so that PresentationFramework is loaded only when this method is compiled.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Dispatcher GetApplicationDispatcher()
        {
            return System.Windows.Application.Current?.Dispatcher;
        }

        //---------------------------------------------------------------------------------------------
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ShutdownWpfApplication()
        {
            System.Windows.Application.Current?.Shutdown();
        }
    }
}
