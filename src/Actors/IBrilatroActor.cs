/*
 * Contract that lets call handling skip calls whose sequence number was already processed, cache
 * and replay their return values, and bracket each request, timer callback and reminder callback
 * with start, success and failure hooks that carry method names, event codes, exceptions and
 * arguments for logging.
 */
using System;

namespace NORSAREL.Foundation.SF.Actors
{
    public interface IBrilatroActor
    {
        /// <summary>
        /// 判断传入的 SequenceNumber 是否已经被处理
        /// </summary>
        /// <param name="sequenceNumber">SequenceNumber</param>
        /// <returns>true: 已经被处理; false: 尚未被处理</returns>
        bool IsProcessedServiceCall(string sequenceNumber);

        /// <summary>
        /// Try-pattern lookup of the return value recorded for a sequence number; returnValue is
        /// only meaningful when the result is true.
        /// </summary>
        bool TryGetProcessedReturnValue(string sequenceNumber, out object returnValue);

        /// <summary>
        /// Records the return value for a sequence number so that a repeated call can be answered
        /// through TryGetProcessedReturnValue.
        /// </summary>
        bool TrySetProcessedReturnValue(string sequenceNumber, object argsReturnValue);

        /// <summary>
        /// 开始一次请求处理
        /// </summary>
        /// <param name="serviceCallContext">服务调用上下文</param>
        void StartRequest(ServiceCallContext serviceCallContext);

        /// <summary>
        /// 本次请求成功处理
        /// </summary>
        void RequestSucceeded();

        /// <summary>
        /// 本次请求未成功处理
        /// </summary>
        void RequestFailed();

        void LogActionBegan(string methodName, string sequenceNo);

        void LogActionSucceeded(string methodName, string sequenceNo, int actionEventCode, object[] args);

        void LogActionFailed(string methodName, string sequenceNo, int exceptionEventCode, Exception exception, object[] args);

        /// <summary>
        /// Timer and reminder callbacks have their own start hooks that take only a callback name,
        /// because they carry no sequence number or service call context.
        /// </summary>
        void StartTimerCallback(string timerCallbackName);

        void LogTimerCallbackBegan(string methodName);

        void LogTimerCallbackSucceeded(string methodName, int callbackEventCode, object[] args);

        void LogTimerCallbackFailed(string methodName, int exceptionEventCode, Exception exception, object[] args);

        void StartReminderCallback(string reminderCallbackName);

        void LogReminderCallbackBegan(string methodName);

        void LogReminderCallbackSucceeded(string methodName, int callbackEventCode, object[] args);

        void LogReminderCallbackFailed(string methodName, int exceptionEventCode, Exception exception, object[] args);
    }
}
