using System.Collections.Generic;
using SdlUtils;

namespace StandalonePOS.RemoteReservations
{
    /// <summary>
    /// Members common to the remote reservation backends; accounts, closing to an account and
    /// GetRemoteAccounts are declared only on the concrete classes.
    /// </summary>
    public interface IRemoteReservations
    {
        bool IsActive();
        bool CanAccessServer();
        List<T> GetInHouseGuests<T>();
        RemoteResTypeEnum SystemType { get; }
        bool ReverseBatch(ref SdhPosTab pPosTab);
    }

    public enum RemoteResTypeEnum
    {
        Semper = 0,
        NightsBridge = 1
    }
}
