// Stand-in for Excel's RTD interfaces (Microsoft.Office.Interop.Excel), which are not served here.
using System;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Unlike the Excel interop assembly, these declarations carry no COM import or interface
    /// identifier attributes, so Excel cannot reach an implementation through them.
    /// </summary>
    public interface IRTDUpdateEvent
    {
        int HeartbeatInterval { get; set; }

        void UpdateNotify();

        void Disconnect();
    }

    public interface IRtdServer
    {
        int ServerStart(IRTDUpdateEvent CallbackObject);

        object ConnectData(int TopicID, ref Array Strings, ref bool GetNewValues);

        Array RefreshData(ref int TopicCount);

        void DisconnectData(int TopicID);

        int Heartbeat();

        void ServerTerminate();
    }
}
