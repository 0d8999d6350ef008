namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    /// <summary>
    /// IPアドレス変更要求の情報（IpSetupThreadParmが保持する）
    /// </summary>
    public class ChangeIpInfo
    {
    }
}
