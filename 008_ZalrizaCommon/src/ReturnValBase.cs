namespace Zalriza.Common
{
    /// <summary>
    /// 服务返回值 {Code, Reason}, Code为0表示成功
    /// </summary>
    public class ReturnValBase
    {
        /// <summary>
        /// 0 means success; any other value is a failure described by Reason.
        /// </summary>
        public int Code { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>
    /// Bladex服务返回值 {code, msg, data}, code为200表示成功
    /// </summary>
    public class BladexReturnValBase<T>
    {
        /// <summary>
        /// The lowercase names match the Bladex JSON keys; code 200 means success.
        /// </summary>
        public int code { get; set; }
        public string msg { get; set; }
        public T data { get; set; }
    }

    /// <summary>
    /// Bladex登录返回的用户令牌信息
    /// </summary>
    public class BladexAuthInfo
    {
        public string TenantId { get; set; }
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string Account { get; set; }
        public string RealName { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string TokenType { get; set; }
        public int ExpiresIn { get; set; }
        public string License { get; set; }
        public string UserInfo { get; set; }
    }

    /// <summary>
    /// 两个值的请求参数
    /// </summary>
    public class Base2<T1, T2>
    {
        public T1 Item1 { get; set; }
        public T2 Item2 { get; set; }

        /// <summary>
        /// There is no parameterless constructor, so both items are given here.
        /// </summary>
        public Base2(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }
    }
}
