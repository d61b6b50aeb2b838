/*
 * Translates a numeric error code into a user-facing message string. The result starts as a
 * default message for an unknown code. It is replaced only when a case both matches and assigns a
 * text, so unlisted codes and codes whose case is empty all return that default. Codes up to 1036
 * take the first switch, whose default branch holds a nested switch for 1020–1036. Larger codes
 * take the second switch, whose default nests 8001–8012. The 5100–5104 entries carry texts for the
 * codes ParamSign.LoadByXML returns.
 */
namespace PdfSignLib.pdfsign.error
{
    class ErrorMsg
    {
        /// <summary>
        /// A pure lookup with no state: the same code always yields the same text, and no input
        /// throws. Example: 1022 is at most 1036 and matches none of 1001–1010, so the inner switch
        /// sets the signing-region message. 2000 is above 1036 and matches no case of the second
        /// switch or of 8001–8012, so it returns the default.
        /// </summary>
        public string GetErrorMsg(int errorCode)
        {
            // Default returned for any code that no case overwrites, including zero, negatives and
            // gaps such as 1011–1019 or 3003–5099.
            string msg = "错误码无效";
            // 1000通用公共
            if (errorCode <= 1036)
            {
                // The 1036 bound splits the table: every code at or below it, including zero and
                // negatives, is resolved here, so codes like 3001 can only be reached through the
                // else branch.
                switch (errorCode)
                {
                    // Codes 1001–1003 concern the file to be signed itself: it is missing, cannot
                    // be read or written, or fails to decrypt.
                    case 1001:
                        msg = "待签章文件不存在";
                        break;
                    case 1002:
                        msg = "待签章文件读写失败";
                        break;
                    case 1003:
                        msg = "待签章文件解密失败";
                        break;
                    // Cases 1004 through 1008 match but assign nothing, so they return the default
                    // unknown-code message just as an unlisted code would.
                    case 1004:
                        break;
                    case 1005:
                        break;
                    case 1006:
                        break;
                    case 1007:
                        break;
                    case 1008:
                        break;
                    case 1009:
                        msg = "签章信息设置失败";
                        break;
                    case 1010:
                        msg = "签章信息未设置，请联系管理员";
                        break;
                    // Codes not caught above, 1011–1036 and anything below 1001, are tried against
                    // a second switch; only 1020–1024, 1030–1032, 1035 and 1036 have texts.
                    default:
                        switch (errorCode)
                        {
                            case 1020:
                                msg = "文件中添加签章信息失败，请联系管理员";
                                break;
                            case 1021:
                                msg = "证书信息获取失败，请联系管理员";
                                break;
                            case 1022:
                                msg = "签章区域错误，请联系管理员";
                                break;
                            case 1023:
                                msg = "印章图片错误，请联系管理员";
                                break;
                            case 1024:
                                msg = "签章页码信息错误，请联系管理员";
                                break;
                            case 1030:
                                msg = "添加签名结果失败，请联系管理员";
                                break;
                            case 1031:
                                msg = "获取待签章文件HASH失败";
                                break;
                            case 1032:
                                msg = "获取签章后的文件流失败";
                                break;
                            case 1035:
                                msg = "合并签章信息失败";
                                break;
                            case 1036:
                                msg = "合并PDF文件失败";
                                break;
                            // Unmatched codes here, for example 1025 or 1033, keep the default.
                            default:
                                break;
                        }
                        break;
                }
            }
            else
            {
                // Codes above 1036 go here: file-writing errors 3001–3002 and the server and
                // parameter range 5100–5148. Codes 5100–5104 cover empty input, unparsable XML and
                // bad file, cert or seal elements.
                switch (errorCode)
                {
                    // 3000-3099文件相关错误
                    case 3001:
                        msg = "待签章文件写入错误";
                        break;
                    case 3002:
                        msg = "签章后文件流生成文件失败";
                        break;
                    // 5100-5199服务器验章验证错误
                    case 5100:
                        msg = "参数不能为空";
                        break;
                    case 5101:
                        msg = "参数格式不正确，请检查参数格式和数据类型";
                        break;
                    case 5102:
                        msg = "参数中文件信息格式错误，请检查参数格式和数据类型";
                        break;
                    case 5103:
                        msg = "参数证书信息错误，请检查参数格式和数据类型";
                        break;
                    case 5104:
                        msg = "参数印章信息错误，请检查参数格式和数据类型";
                        break;
                    // Codes 5105–5109 have empty cases and fall back to the default, as do
                    // 5123–5124, 5133–5139 and 5143–5144 further down.
                    case 5105:
                        break;
                    case 5106:
                        break;
                    case 5107:
                        break;
                    case 5108:
                        break;
                    case 5109:
                        break;
                    // From 5110 on the texts cover server access, the cloud certificate account
                    // and password, certificate and seal requests, and SMS verification.
                    case 5110:
                        msg = "服务器访问异常，请检查网络是否正常";
                        break;
                    case 5111:
                        msg = "云证书账号不存在";
                        break;
                    case 5112:
                        msg = "云证书口令错误";
                        break;
                    case 5113:
                        msg = "该机器无权限访问此接口，只有通过授权的机器才允许访问";
                        break;
                    case 5114:
                        msg = "云证书请求异常，请联系管理员";
                        break;
                    case 5115:
                        msg = "印章请求异常，请联系管理员";
                        break;
                    case 5116:
                        msg = "用户证书格式错误，请联系管理员";
                        break;
                    case 5117:
                        msg = "用户证书不存在，请检查账号";
                        break;
                    case 5118:
                        msg = "用户证书没有印章，请检查账号";
                        break;
                    case 5119:
                        msg = "服务器通讯其他错误，请联系管理员";
                        break;
                    case 5120:
                        msg = "印章格式错误，请联系管理员";
                        break;
                    case 5121:
                        msg = "云端签名请求异常，请联系管理员";
                        break;
                    case 5122:
                        msg = "签章记录请求异常，请联系管理员";
                        break;
                    case 5123:
                        break;
                    case 5124:
                        break;
                    case 5125:
                        // Codes 5125–5128 are certificate validation failures: chain, validity
                        // time, red-list and revocation list.
                        msg = "用户证书证书链验证失败";
                        break;
                    case 5126:
                        msg = "证书时间验证失败";
                        break;
                    case 5127:
                        msg = "红名单验证失败";
                        break;
                    case 5128:
                        msg = "吊销列表验证失败";
                        break;
                    case 5129:
                        msg = "手机验证码请求异常，请联系管理员";
                        break;
                    case 5130:
                        msg = "手机短信发送失败";
                        break;
                    case 5131:
                        msg = "找不到该手机号";
                        break;
                    case 5132:
                        msg = "自动生成印章失败，请联系管理员";
                        break;
                    case 5133:
                        break;
                    case 5134:
                        break;
                    case 5135:
                        break;
                    case 5136:
                        break;
                    case 5137:
                        break;
                    case 5138:
                        break;
                    case 5139:
                        break;
                    case 5140:
                        msg = "服务器类型错误，请联系管理员";
                        break;
                    case 5141:
                        msg = "E签宝用户注册参数错误，请检查参数格式";
                        break;
                    case 5142:
                        msg = "E签宝用户注册时用户已经存在";
                        break;
                    case 5143:
                        break;
                    case 5144:
                        break;
                    case 5145:
                        msg = "文件中找不到关键字";
                        break;
                    case 5146:
                        msg = "审批意见图片生成失败，请检查参数";
                        break;
                    case 5147:
                        msg = "印章图片上传时参数错误，请联系管理员";
                        break;
                    case 5148:
                        msg = "电子印章数据生成失败，请联系管理员";
                        break;
                    // Anything above 1036 not listed in this switch is tried against the 8000
                    // range, which covers client, conversion, loading, upload, cancellation,
                    // QR-code and watermark failures.
                    default:
                        switch (errorCode)
                        {
                            case 8001:
                                msg = "控件客户端未初始化完成，请稍候重试";
                                break;
                            case 8002:
                                msg = "转换成PDF文件失败";
                                break;
                            case 8003:
                                msg = "文档装载失败，请联系管理员";
                                break;
                            case 8004:
                                msg = "文档下载失败，请检查参数";
                                break;
                            case 8005:
                                msg = "文件不存在，请检查";
                                break;
                            case 8006:
                                msg = "参数格式错误，请检查";
                                break;
                            case 8007:
                                msg = "文件上传时接收接口返回非200状态，请检查";
                                break;
                            case 8008:
                                msg = "当前中间件中未装载文件，请先装载文件";
                                break;
                            case 8009:
                                msg = "用户取消操作";
                                break;
                            case 8010:
                                msg = "二维码添加失败，请检查参数";
                                break;
                            case 8011:
                                msg = "文件水印添加失败，请检查参数";
                                break;
                            case 8012:
                                msg = "水印图片文件不存在";
                                break;
                            // Codes such as 3003, 5149, 6000 or 8013 reach here and keep the
                            // default.
                            default:
                                break;
                        }
                        break;
                }
            }

            // Never null, because msg is initialised before the switches and is only ever
            // reassigned to literal texts.
            return msg;
        }
    }
}
