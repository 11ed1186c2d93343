/*
 * Reads, grants and removes user rights for a SID through P/Invoke calls into the LSA functions of
 * advapi32. Each public call opens the local policy with full access, converts the SID string to
 * binary, makes one LSA call and closes the handle in a finally block, so no handle outlives a
 * call. GetRights copies the returned strings before freeing the LSA buffer, and Apply allocates
 * and frees the unmanaged string it passes. GuestSid finds the Guest SID by account name, or else
 * builds it from the current account's domain SID.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.SystemApi
{
    /// <summary>
    /// 账户权限授予（LSA 用户权限分配）
    /// </summary>
    /// <remarks>
    /// SeNetworkLogonRight 决定用户是否可以通过网络登录访问。
    /// 这里通过 LSA 接口直接读写本地安全策略中的用户权限分配。
    /// </remarks>
    public static class LsaApi
    {
        /// <summary>从网络访问本计算机的用户权限</summary>
        public const string RightNetworkLogon = "SeNetworkLogonRight";

        /// <summary>拒绝从网络访问本计算机的用户权限</summary>
        public const string RightDenyNetworkLogon = "SeDenyNetworkLogonRight";

        /// <summary>Everyone 的 SID</summary>
        public const string EveryoneSid = "S-1-1-0";

        private const uint POLICY_ALL_ACCESS = 0x000F0FFF;
        private const uint STATUS_OBJECT_NAME_NOT_FOUND = 0xC0000034;

        /// <summary>
        /// Passed to LsaOpenPolicy with only Length set; all other members stay zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        /// <summary>
        /// Length and MaximumLength are in bytes, and Buffer need not end in a terminator. Apply
        /// fills one for the right name, and GetRights reads the ones LSA returns.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint LsaOpenPolicy(IntPtr systemName, ref LSA_OBJECT_ATTRIBUTES objectAttributes,
            uint desiredAccess, out IntPtr policyHandle);

        /// <summary>
        /// LSA allocates the array returned in userRights, and it must be released with
        /// LsaFreeMemory, which GetRights does.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint LsaEnumerateAccountRights(IntPtr policyHandle, byte[] accountSid,
            out IntPtr userRights, out uint countOfRights);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint LsaAddAccountRights(IntPtr policyHandle, byte[] accountSid,
            LSA_UNICODE_STRING[] userRights, uint countOfRights);

        /// <summary>
        /// Apply passes allRights as false, so only the listed rights are removed.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint LsaRemoveAccountRights(IntPtr policyHandle, byte[] accountSid,
            bool allRights, LSA_UNICODE_STRING[] userRights, uint countOfRights);

        [DllImport("advapi32.dll")]
        private static extern uint LsaClose(IntPtr objectHandle);

        [DllImport("advapi32.dll")]
        private static extern uint LsaFreeMemory(IntPtr buffer);

        /// <summary>
        /// Used only to add a Win32 error code to the failure log.
        /// </summary>
        [DllImport("advapi32.dll")]
        private static extern uint LsaNtStatusToWinError(uint status);

        /// <summary>Guest 账户 SID（找不到时用常见默认值兜底）</summary>
        public static string GuestSid
        {
            get
            {
                // 内置账户显示名本地化，中英文名依次尝试
                foreach (var name in new[] { "Guest", "来宾" })
                {
                    try
                    {
                        var sid = new NTAccount(name).Translate(typeof(SecurityIdentifier)) as SecurityIdentifier;
                        if (sid != null)
                        {
                            return sid.Value;
                        }
                    }
                    catch
                    {
                    }
                }

                try
                {
                    // Guest 账户 = 当前账户所在域 SID + RID 501
                    var user = WindowsIdentity.GetCurrent().User;
                    // AccountDomainSid is null when the current user's SID is not an account SID;
                    // that skips to the final fallback.
                    var domainSid = user == null ? null : user.AccountDomainSid;
                    if (domainSid != null)
                    {
                        // Four extra bytes hold one more 32-bit sub-authority, the RID, written
                        // low byte first. Example: S-1-5-21-X-Y-Z becomes S-1-5-21-X-Y-Z-501.
                        var bytes = new byte[domainSid.BinaryLength + 4];
                        domainSid.GetBinaryForm(bytes, 0);
                        bytes[bytes.Length - 4] = 0xF5; // 501
                        bytes[bytes.Length - 3] = 0x01;
                        bytes[bytes.Length - 2] = 0x00;
                        bytes[bytes.Length - 1] = 0x00;
                        // The sub-authority count (byte 1) is raised so the appended RID is read.
                        bytes[1]++;
                        return new SecurityIdentifier(bytes, 0).Value;
                    }
                }
                catch
                {
                }

                return "S-1-5-21-0-0-0-501";
            }
        }

        /// <summary>
        /// A null system name opens the local machine's policy. On failure the handle is forced to
        /// zero, so the callers' finally blocks do not close it.
        /// </summary>
        private static bool OpenPolicy(out IntPtr policy)
        {
            var attr = new LSA_OBJECT_ATTRIBUTES();
            attr.Length = Marshal.SizeOf(typeof(LSA_OBJECT_ATTRIBUTES));
            var status = LsaOpenPolicy(IntPtr.Zero, ref attr, POLICY_ALL_ACCESS, out policy);
            if (status != 0)
            {
                policy = IntPtr.Zero;
            }
            return status == 0;
        }

        /// <summary>
        /// The SecurityIdentifier constructor throws on a malformed string; callers catch that as a
        /// general exception.
        /// </summary>
        private static byte[] SidBytes(string sid)
        {
            var s = new SecurityIdentifier(sid);
            var bytes = new byte[s.BinaryLength];
            s.GetBinaryForm(bytes, 0);
            return bytes;
        }

        /// <summary>
        /// 读取用户已被授予的权限
        /// </summary>
        public static List<string> GetRights(string sid)
        {
            // Every failure path returns this list empty, so an empty result means either no
            // rights or an error.
            var result = new List<string>();
            var policy = IntPtr.Zero;
            try
            {
                if (!OpenPolicy(out policy))
                {
                    return result;
                }

                IntPtr rightsBuffer;
                uint count;
                var status = LsaEnumerateAccountRights(policy, SidBytes(sid), out rightsBuffer, out count);
                // 该账户没有任何权限，这是正常的结果
                if (status == STATUS_OBJECT_NAME_NOT_FOUND || status != 0)
                {
                    return result;
                }

                try
                {
                    // Entries sit back to back in the buffer, so entry i starts at base + i *
                    // struct size.
                    var size = Marshal.SizeOf(typeof(LSA_UNICODE_STRING));
                    for (uint i = 0; i < count; i++)
                    {
                        var item = (LSA_UNICODE_STRING)Marshal.PtrToStructure(new IntPtr(rightsBuffer.ToInt64() + i * size), typeof(LSA_UNICODE_STRING));
                        if (item.Buffer == IntPtr.Zero || item.Length == 0)
                        {
                            continue;
                        }
                        // Length is in bytes, so it is halved to get UTF-16 characters. The string
                        // is read by length because it may lack a terminator.
                        var text = Marshal.PtrToStringUni(item.Buffer, item.Length / 2);
                        if (!string.IsNullOrEmpty(text))
                        {
                            result.Add(text);
                        }
                    }
                }
                finally
                {
                    // Runs even if marshalling throws, so the LSA buffer is freed after every
                    // successful enumerate.
                    LsaFreeMemory(rightsBuffer);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("读取用户权限失败: " + ex.Message);
            }
            finally
            {
                if (policy != IntPtr.Zero)
                {
                    LsaClose(policy);
                }
            }

            return result;
        }

        /// <summary>
        /// 用户是否已被授予指定权限
        /// </summary>
        public static bool HasRight(string sid, string right)
        {
            // Reads the full right list on each call; right names compare case-insensitively.
            return GetRights(sid).Exists(r => string.Equals(r, right, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 授予用户权限
        /// </summary>
        public static bool AddRight(string sid, string right)
        {
            return Apply(sid, right, true);
        }

        /// <summary>
        /// 去掉用户的权限
        /// </summary>
        public static bool RemoveRight(string sid, string right)
        {
            return Apply(sid, right, false);
        }

        /// <summary>
        /// Shared by AddRight and RemoveRight; add picks which LSA call runs on the same
        /// one-element rights array.
        /// </summary>
        private static bool Apply(string sid, string right, bool add)
        {
            IntPtr policy = IntPtr.Zero;
            IntPtr rightPtr = IntPtr.Zero;
            try
            {
                if (!OpenPolicy(out policy))
                {
                    Logger.Warn("打开本地安全策略失败（通常是没有管理员权限）");
                    return false;
                }

                // A null right throws here and ends in the catch, which returns false.
                rightPtr = Marshal.StringToHGlobalUni(right);
                var item = new LSA_UNICODE_STRING();
                // Length leaves out the terminator and MaximumLength counts the one written by
                // StringToHGlobalUni; both are in bytes.
                item.Length = (ushort)(right.Length * 2);
                item.MaximumLength = (ushort)((right.Length + 1) * 2);
                item.Buffer = rightPtr;
                var rights = new LSA_UNICODE_STRING[] { item };

                var status = add
                    ? LsaAddAccountRights(policy, SidBytes(sid), rights, 1)
                    : LsaRemoveAccountRights(policy, SidBytes(sid), false, rights, 1);
                if (status != 0)
                {
                    Logger.Warn("修改用户权限 {0} 失败，NTStatus=0x{1:x8}，Win32={2}", right, status, LsaNtStatusToWinError(status));
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("修改用户权限异常: " + ex.Message);
                return false;
            }
            finally
            {
                if (rightPtr != IntPtr.Zero)
                {
                    // The unmanaged string and the policy handle are released on every path,
                    // including early returns and exceptions.
                    Marshal.FreeHGlobal(rightPtr);
                }
                if (policy != IntPtr.Zero)
                {
                    LsaClose(policy);
                }
            }
        }
    }
}
