/*
 * Turns a URL or a bare "host:port" string into a protocol, a host and a port, returning a
 * ParseResult whose Success flag and ErrorMessage take the place of exceptions. The host must be
 * an IP literal or "localhost", so a DNS name fails every path. ParseUsingUri relies on System.Uri
 * and drops to ParseUsingRegex when Uri construction throws. ParseUsingRegex accepts only http or
 * https with an unbracketed host. ParseManually splits the text by hand and also handles bracketed
 * IPv6 with a port. Each parser fills a missing port from GetDefaultPort and checks the host with
 * IsValidIpAddress, and SmartParse tries the three in that order.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace Zalriza.Common
{
    /// <summary>
    /// URL解析工具类
    /// </summary>
    public static class UrlParserUtility
    {
        /// <summary>
        /// URL解析结果
        /// </summary>
        public class ParseResult
        {
            /// <summary>
            /// IP地址
            /// </summary>
            public string IpAddress { get; set; }

            /// <summary>
            /// 端口号
            /// </summary>
            public int Port { get; set; }

            /// <summary>
            /// 协议（http或https）
            /// </summary>
            public string Protocol { get; set; }

            /// <summary>
            /// 是否成功
            /// </summary>
            public bool Success { get; set; }

            /// <summary>
            /// 错误信息
            /// </summary>
            public string ErrorMessage { get; set; }

            /// <summary>
            /// A failed result prints only its error message; a successful one prints protocol,
            /// host and port.
            /// </summary>
            public override string ToString()
            {
                if (!Success)
                    return $"解析失败: {ErrorMessage}";
                return $"协议: {Protocol}, IP: {IpAddress}, 端口: {Port}";
            }
        }

        /// <summary>
        /// 使用System.Uri类解析URL
        /// </summary>
        public static ParseResult ParseUsingUri(string url)
        {
            // Every early exit below sets Success to false with a message, and the outer catch
            // turns any other exception into the same shape, so callers get a result instead of a
            // throw.
            ParseResult result = new ParseResult();
            
            try
            {
                if (string.IsNullOrEmpty(url))
                {
                    result.Success = false;
                    result.ErrorMessage = "URL为空";
                    return result;
                }

                // 如果没有协议头，添加一个临时协议头以便解析
                string urlToParse = url;
                if (!Regex.IsMatch(url, @"^[a-zA-Z]+://"))
                {
                    urlToParse = "http://" + url;
                }

                Uri uri;
                try
                {
                    uri = new Uri(urlToParse);
                }
                catch
                {
                    // 如果Uri解析失败，可能是格式问题，使用正则表达式解析
                    return ParseUsingRegex(url);
                }

                result.Protocol = uri.Scheme;
                result.IpAddress = uri.Host;
                result.Port = uri.Port;

                // 如果没有指定端口，根据协议使用默认端口
                if (result.Port == -1)
                {
                    result.Port = GetDefaultPort(result.Protocol);
                }

                // 验证IP地址
                if (!IsValidIpAddress(result.IpAddress))
                {
                    // Host names are rejected here, not resolved; only IP literals and "localhost"
                    // pass.
                    result.Success = false;
                    result.ErrorMessage = $"无效的IP地址: {result.IpAddress}";
                    return result;
                }

                // 验证端口
                if (result.Port < 1 || result.Port > 65535)
                {
                    // Applies the same 1–65535 range that the other two parsers enforce.
                    result.Success = false;
                    result.ErrorMessage = $"无效的端口: {result.Port}";
                    return result;
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// 使用正则表达式解析URL
        /// </summary>
        public static ParseResult ParseUsingRegex(string url)
        {
            // There is no empty check here. A null url makes Regex.Match throw, which the catch
            // turns into a failed result, and an empty string simply fails the match because the
            // host group needs at least one character.
            ParseResult result = new ParseResult();

            try
            {
                string pattern = @"^(?:(https?)://)?([^:/]+)(?::(\d{1,5}))?(?:/.*)?$";
                Match match = Regex.Match(url, pattern, RegexOptions.IgnoreCase);

                if (!match.Success)
                {
                    result.Success = false;
                    result.ErrorMessage = "无法解析URL格式";
                    return result;
                }

                // 解析协议
                string protocol = match.Groups[1].Value;
                string ip = match.Groups[2].Value;
                string portStr = match.Groups[3].Value;

                // 设置协议
                result.Protocol = string.IsNullOrEmpty(protocol) ? "http" : protocol.ToLower();

                // 设置IP地址
                result.IpAddress = ip;

                // 解析端口
                if (!string.IsNullOrEmpty(portStr))
                {
                    int port;
                    // Five digits can exceed the range, so "99999" matches the pattern but is
                    // rejected here.
                    if (int.TryParse(portStr, out port) && port >= 1 && port <= 65535)
                    {
                        result.Port = port;
                    }
                    else
                    {
                        result.Success = false;
                        result.ErrorMessage = $"无效的端口号: {portStr}";
                        return result;
                    }
                }
                else
                {
                    // 没有指定端口，使用默认端口
                    result.Port = GetDefaultPort(result.Protocol);
                }

                // 验证IP地址
                if (!IsValidIpAddress(result.IpAddress))
                {
                    // Protocol, host and port are already stored on the result, so a failed result
                    // still carries them.
                    result.Success = false;
                    result.ErrorMessage = $"无效的主机地址: {result.IpAddress}";
                    return result;
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// 手动解析URL（支持更复杂的格式）
        /// </summary>
        public static ParseResult ParseManually(string url)
        {
            // The same contract as the other parsers: any failure, including an exception, yields
            // Success false with a message.
            ParseResult result = new ParseResult();

            try
            {
                if (string.IsNullOrEmpty(url))
                {
                    result.Success = false;
                    result.ErrorMessage = "URL为空";
                    return result;
                }

                url = url.Trim();

                // 提取协议
                string protocol = "http";
                int protocolIndex = url.IndexOf("://");
                if (protocolIndex > 0)
                {
                    protocol = url.Substring(0, protocolIndex).ToLower();
                    url = url.Substring(protocolIndex + 3);
                }
                result.Protocol = protocol;

                // 提取主机和端口部分
                string hostPort;
                int slashIndex = url.IndexOf('/');
                if (slashIndex >= 0)
                {
                    hostPort = url.Substring(0, slashIndex);
                }
                else
                {
                    hostPort = url;
                }

                // 分离IP和端口
                string ip;
                int port;
                // The last colon is the candidate port separator. With no colon, or only a colon
                // at index 0, the whole text becomes the host and the protocol's default port is
                // used.
                int colonIndex = hostPort.LastIndexOf(':');
                if (colonIndex > 0)
                {
                    // 检查是否是IPv6地址
                    if (hostPort.Contains(":"))
                    {
                        // IPv6地址可能用方括号包裹
                        if (hostPort.StartsWith("[") && hostPort.IndexOf("]:") > 0)
                        {
                            // For "[fe80::1]:8080", bracketEnd points at "]:". The text inside the
                            // brackets becomes the host and the text after "]:" becomes port 8080.
                            int bracketEnd = hostPort.IndexOf("]:");
                            ip = hostPort.Substring(1, bracketEnd - 1);
                            string portStr = hostPort.Substring(bracketEnd + 2);
                            if (!int.TryParse(portStr, out port) || port < 1 || port > 65535)
                            {
                                result.Success = false;
                                result.ErrorMessage = $"无效的端口号: {portStr}";
                                return result;
                            }
                        }
                        else if (hostPort.Contains(":") && hostPort.IndexOf(':') != hostPort.LastIndexOf(':'))
                        {
                            // 普通IPv6地址，没有端口
                            ip = hostPort;
                            // More than one colon without a "]:" marker, as in "fe80::1", is read
                            // as a whole address with no port.
                            port = GetDefaultPort(protocol);
                        }
                        else
                        {
                            // 包含冒号但可能是端口
                            ip = hostPort.Substring(0, colonIndex);
                            string portStr = hostPort.Substring(colonIndex + 1);
                            if (!int.TryParse(portStr, out port) || port < 1 || port > 65535)
                            {
                                result.Success = false;
                                result.ErrorMessage = $"无效的端口号: {portStr}";
                                return result;
                            }
                        }
                    }
                    else
                    {
                        // 正常IPv4格式
                        ip = hostPort;
                        port = GetDefaultPort(protocol);
                    }
                }
                else
                {
                    // 没有明确的端口分隔符
                    ip = hostPort;
                    port = GetDefaultPort(protocol);
                }

                result.IpAddress = ip;
                result.Port = port;

                // 验证IP地址
                if (!IsValidIpAddress(ip))
                {
                    // The host and port are stored before this check, so a failed result still
                    // shows what was extracted.
                    result.Success = false;
                    result.ErrorMessage = $"无效的主机地址: {ip}";
                    return result;
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// 获取协议的默认端口
        /// </summary>
        private static int GetDefaultPort(string protocol)
        {
            // The lookup ignores case, and any scheme not listed falls to 80. All three parsers
            // pass a non-null protocol.
            switch (protocol.ToLower())
            {
                case "http":
                    return 80;
                case "https":
                    return 443;
                case "ftp":
                    return 21;
                case "sftp":
                case "ssh":
                    return 22;
                case "telnet":
                    return 23;
                case "smtp":
                    return 25;
                case "pop3":
                    return 110;
                case "imap":
                    return 143;
                case "rdp":
                    return 3389;
                case "mysql":
                    return 3306;
                case "mssql":
                case "sqlserver":
                    return 1433;
                case "redis":
                    return 6379;
                case "mongodb":
                    return 27017;
                default:
                    return 80;
            }
        }

        /// <summary>
        /// 验证IP地址是否有效
        /// </summary>
        private static bool IsValidIpAddress(string ip)
        {
            // Null or empty never counts as a host.
            if (string.IsNullOrEmpty(ip))
                return false;

            // 检查是否为localhost
            if (ip.Equals("localhost", StringComparison.OrdinalIgnoreCase))
                return true;

            // TryParse accepts IPv4 and IPv6 literals only; anything that would need DNS is
            // rejected.
            IPAddress address;
            return IPAddress.TryParse(ip, out address);
        }

        /// <summary>
        /// 智能解析URL（自动选择最佳解析方式）
        /// </summary>
        public static ParseResult SmartParse(string url)
        {
            // 首先尝试使用Uri类
            var result = ParseUsingUri(url);
            // Because ParseUsingUri itself falls back to the regex when Uri throws, the regex can
            // run twice for one input.
            if (result.Success)
                return result;

            // 如果失败，尝试正则表达式
            result = ParseUsingRegex(url);
            if (result.Success)
                return result;

            // 最后尝试手动解析
            result = ParseManually(url);
            // If all three fail, their individual messages are discarded in favour of one generic
            // message.
            if (result.Success)
                return result;

            // 都失败了
            return new ParseResult
            {
                Success = false,
                ErrorMessage = "无法解析URL"
            };
        }
    }
}
