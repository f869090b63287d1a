/*
 * Carries success or failure with a user message and an optional exception; Result<T> adds a
 * value, and all factories live on the base class.
 */
using System;

namespace OMR.Common
{
    /// <summary>نتيجة عملية: نجاح أو فشل مع رسالة للمستخدم.</summary>
    public class Result
    {
        public bool Success { get; protected set; }
        public string Message { get; protected set; } = "";
        public Exception? Exception { get; protected set; }

        public static Result Ok() => new Result { Success = true };

        /// <summary>نص واحد: رسالة للنتيجة العامة، وقيمة لنتيجة <c>Result&lt;string&gt;</c>.</summary>
        public static Result<string> Ok(string message) => new Result<string> { Success = true, Message = message ?? "", Value = message };

        /// <summary>
        /// A call with one string argument binds to the non-generic Ok(string) above, which puts
        /// the text in both Message and Value; a null message becomes "".
        /// </summary>
        public static Result<T> Ok<T>(T value, string message = "") => new Result<T> { Success = true, Value = value, Message = message ?? "" };

        public static Result Fail(string message, Exception? ex = null) => new Result { Success = false, Message = message ?? "", Exception = ex };

        public static Result<T> Fail<T>(string message, Exception? ex = null) => new Result<T> { Success = false, Message = message ?? "", Exception = ex };
    }

    public class Result<T> : Result
    {
        /// <summary>
        /// The internal setter means only code in this assembly can set Value.
        /// </summary>
        public T Value { get; internal set; }
    }
}
