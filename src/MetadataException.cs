/*
 * Gives the service a single exception type that keeps a client-facing code in HResult and a
 * second, inner error code, both of which survive serialization across Remoting. Wrapping any
 * exception copies its message and code, and ThrowError rethrows with a new code and message while
 * keeping the original cause.
 */
using System;
using System.Runtime.Serialization;

namespace IxmeZo.Mseries.MetadataSrv
{
    /// <summary>
    /// Error codes that the service hands to its clients.
    /// </summary>
    public static class DBException
    {
        /// <summary>
        /// Negative HRESULT-style values that clients read as ErrorCode.
        /// </summary>
        public const int AssetInUse = -2147200508;
        public const int NoPermission = -2147200401;
        public const int NotRegistered = -2147200475;
        public const int NotOpen = -2147200476;
        public const int DBError = -2147200500;
    }

    /// <summary>
    /// The error that every service method throws; it crosses Remoting with its code and message.
    /// </summary>
    [Serializable]
    public class MetadataException : Exception
    {
        private int _innerError;

        /// <summary>
        /// A wrapped MetadataException is flattened rather than nested, so its code and InnerError
        /// carry over. Any other exception becomes the inner exception, and its HResult fills both
        /// codes.
        /// </summary>
        public MetadataException(Exception ex)
            : base(ex.Message, ex is MetadataException ? null : ex)
        {
            MetadataException me = ex as MetadataException;
            HResult = me != null ? me.HResult : ex.HResult;
            _innerError = me != null ? me.InnerError : ex.HResult;
        }

        public MetadataException(string message, int code)
            : base(message)
        {
            HResult = code;
            _innerError = code;
        }

        private MetadataException(int code, string message, Exception inner)
            : base(message, inner)
        {
            HResult = code;
            _innerError = code;
        }

        /// <summary>
        /// Reads the "InnerError" entry that GetObjectData writes, so the two names must stay the
        /// same.
        /// </summary>
        protected MetadataException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            _innerError = info.GetInt32("InnerError");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("InnerError", _innerError);
        }

        /// <summary>
        /// The code of this error, as the client reads it.
        /// </summary>
        public int ErrorCode { get { return HResult; } }

        /// <summary>
        /// The HResult of the wrapped exception.
        /// </summary>
        public int InnerError { get { return _innerError; } }

        public void LogEntryPoint(string format, params object[] args)
        {
            string where = (args == null || args.Length == 0) ? format : string.Format(format, args);
            // The formatted args become the file field of the ERROR line, and the line number is
            // always 0.
            LogAccess.WriteError(HResult, where, 0, Message, 0);
        }

        public void ThrowError()
        {
            throw this;
        }

        public void ThrowError(int code, string format, params object[] args)
        {
            string message = (args == null || args.Length == 0) ? format : string.Format(format, args);
            // The new code replaces both HResult and InnerError, but InnerException is kept, so
            // the first cause still travels with the error.
            throw new MetadataException(code, message, InnerException);
        }
    }
}
