using System;
using System.Linq;
using System.ServiceModel;
using Common;
using ToolControlGUI.Shared;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.ServiceInterface
{
    /// <summary>
    /// Runs calls to the service and turns what they throw into conditions. A fault the service
    /// sends (a <see cref="CustomFault"/>) becomes a ToolControlException with the service's
    /// condition (a ToolControlValidationException when it rejected records); a broken channel
    /// becomes ServiceUnavailable and publishes <see cref="ServiceConnectionFaultedEvent"/> so the
    /// connection is rebuilt; a timeout becomes CommunicationsTimeout.
    /// </summary>
    public static class ServiceOperationWrapper
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Runs the call; a fault the service sent is rethrown as a ToolControlException carrying
        /// the service's condition, or as a ToolControlValidationException when the fault lists
        /// rejected values. Other exceptions (channel faults, timeouts) pass unchanged.
        /// </summary>
        public static void FaultExceptionToToolControlWrapper(Action serviceCall)
        {
            FaultExceptionToToolControlWrapper<object>(() =>
            {
                serviceCall();
                return null;
            });
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>As <see cref="FaultExceptionToToolControlWrapper(Action)"/>, answering the call's result.</summary>
        public static T FaultExceptionToToolControlWrapper<T>(Func<T> serviceCall)
        {
            try
            {
                return serviceCall();
            }
            catch (FaultException<CustomFault> fault)
            {
                throw ToToolControlException(fault);
            }
            catch (FaultException fault)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.ServiceError, ConditionLocations.ServiceConnection, fault.Message), fault);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Runs the operation and answers its outcome: Success, or the condition of what it threw.
        /// A failure is logged when its condition differs from <paramref name="lastCondition"/>
        /// (the outcome of the caller's previous attempt), so a call retried on a timer logs a
        /// lasting failure once; it is shown to the user when <paramref name="displayError"/>.
        /// </summary>
        public static ConditionInfo TryServiceOp(IDisplayManagerInfo info, ConditionLocations location, Action operation,
                                                 ConditionCodes lastCondition = ConditionCodes.Success, bool displayError = false)
        {
            try
            {
                FaultExceptionToToolControlWrapper(operation);
                if (lastCondition != ConditionCodes.Success)
                {
                    Log.Write($"Service operation at {location} succeeded again after {lastCondition}");
                }
                return new ConditionInfo(ConditionCodes.Success, location);
            }
            catch (Exception ex)
            {
                ConditionInfo condition = HandleFailure(info, location, ex, lastCondition != GetCondition(location, ex).Condition);
                if (displayError)
                {
                    new ErrorMessageOverlayVM(condition, info).Launch();
                }
                return condition;
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Runs the operation. When it throws, the failure is logged and then either shown to the
        /// user as an error message (the caller goes on) or, when <paramref name="rethrow"/>,
        /// thrown on as a ToolControlException with the failure's condition (for a caller whose
        /// wait message or error callback handles it).
        /// </summary>
        public static void TryServiceOp_Exception(IDisplayManagerInfo info, ConditionLocations location, Action operation, bool rethrow = false)
        {
            TryServiceOp_Exception<object>(info, location, () =>
            {
                operation();
                return null;
            }, rethrow);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// As <see cref="TryServiceOp_Exception(IDisplayManagerInfo, ConditionLocations, Action, bool)"/>,
        /// answering the operation's result; after a failure that is not rethrown it answers
        /// default(T) (null).
        /// </summary>
        public static T TryServiceOp_Exception<T>(IDisplayManagerInfo info, ConditionLocations location, Func<T> operation, bool rethrow = false)
        {
            try
            {
                return FaultExceptionToToolControlWrapper(operation);
            }
            catch (Exception ex)
            {
                ConditionInfo condition = HandleFailure(info, location, ex, true);
                if (rethrow)
                {
                    if (ex is ToolControlException)
                    {
                        throw;
                    }
                    throw new ToolControlException(condition, ex);
                }
                new ErrorMessageOverlayVM(condition, info).Launch();
                return default(T);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The condition a failed service call ends with: the condition of a ToolControlException
        /// (and so of a fault the service sent), OperationCancelled for a cancelled call,
        /// ServiceUnavailable for a broken or unreachable channel, CommunicationsTimeout for a
        /// timeout, NoPermission for a refused access, otherwise Exception with the message.
        /// </summary>
        public static ConditionInfo GetCondition(ConditionLocations location, Exception ex)
        {
            if (ex is AggregateException aggregate && aggregate.InnerExceptions.Count == 1)
            {
                ex = aggregate.InnerExceptions[0];
            }
            switch (ex)
            {
                case ToolControlException toolControlException when toolControlException.Condition != null:
                    return toolControlException.Condition;
                case FaultException<CustomFault> fault:
                    return fault.Detail?.Condition ?? new ConditionInfo(ConditionCodes.ServiceError, location, fault.Message);
                case FaultException fault:
                    return new ConditionInfo(ConditionCodes.ServiceError, location, fault.Message);
                case OperationCanceledException _:
                    return new ConditionInfo(ConditionCodes.OperationCancelled, location, ex.Message);
                case TimeoutException _:
                    return new ConditionInfo(ConditionCodes.CommunicationsTimeout, location, ex.Message);
                case System.ServiceModel.Security.SecurityAccessDeniedException _:
                case UnauthorizedAccessException _:
                    return new ConditionInfo(ConditionCodes.NoPermission, location, ex.Message);
                case CommunicationException _:
                case ObjectDisposedException _:
                    return new ConditionInfo(ConditionCodes.ServiceUnavailable, location, ex.Message);
                default:
                    return new ConditionInfo(ConditionCodes.Exception, location, ex.Message);
            }
        }

        //---------------------------------------------------------------------------------------------
        private static ToolControlException ToToolControlException(FaultException<CustomFault> fault)
        {
            CustomFault detail = fault.Detail;
            ConditionInfo condition = detail?.Condition ?? new ConditionInfo(ConditionCodes.ServiceError, ConditionLocations.ServiceConnection, fault.Message);
            if (detail?.ValidationErrors != null && detail.ValidationErrors.Length > 0)
            {
                return new ToolControlValidationException(condition.Location, detail.ValidationErrors.ToList());
            }
            return new ToolControlException(condition, fault);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Logs the failure (when <paramref name="log"/>) and, for a channel that faulted or was
        /// aborted, tells the connection (<see cref="ServiceConnectionFaultedEvent"/>).
        /// </summary>
        private static ConditionInfo HandleFailure(IDisplayManagerInfo info, ConditionLocations location, Exception ex, bool log)
        {
            ConditionInfo condition = GetCondition(location, ex);
            if (log)
            {
                Log.Write(Log.Type.Error, $"Service operation at {location} failed: {condition.LogInfo()}\n{ex}");
            }
            if (ex is CommunicationObjectFaultedException || ex is CommunicationObjectAbortedException)
            {
                info?.EventManager?.GetEvent<ServiceConnectionFaultedEvent>().Publish(null);
            }
            return condition;
        }
    }
}
