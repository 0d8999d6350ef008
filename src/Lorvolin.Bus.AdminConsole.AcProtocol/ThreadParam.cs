/*
 * Declares only a private EndThread delegate that takes an int result.
 */
namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    public class ThreadParam
    {
        /// <summary>
        /// デリゲート
        /// </summary>
        private delegate void EndThread(int nRet);
    }
}
