using System;

namespace Zalriza.License
{
    /// <summary>
    /// 注册信息(许可证)格式错误或不合法
    /// </summary>
    public class RegisterInformationParseException : Exception
    {
        /// <summary>
        /// The underlying parse failure is kept as innerException, so the cause survives being
        /// rethrown.
        /// </summary>
        public RegisterInformationParseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
