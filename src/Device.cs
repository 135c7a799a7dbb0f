/*
 * Maps payment devices from SdlPaymentDevices into lightweight objects holding an ID and a name.
 * It also passes licence checks through to Registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SdlUtils;

namespace StandalonePOS
{
   public class Device
   {
      public int PaymentDeviceID { get; set; }
      public string Name { get; set; }
   }

   public class Devices
   {
      /// <summary>
      /// Returns an empty list when the device load gives null or nothing. Load errors are rethrown
      /// wrapped.
      /// </summary>
      public static List<Device> LoadAll()
      {
         List<Device> deviceList = new List<Device>();

         try
         {
            List<SdlPaymentDevices> P_DeviceList = SdlPaymentDevices.LoadAll();

            if (P_DeviceList != null && P_DeviceList.Count > 0)
            {
               deviceList = P_DeviceList.Select(T => mapToClass(T)).ToList();
            }
         }
         catch (Exception ex)
         {
            throw new Exception("Could not Load Devices", ex);
         }

         return deviceList;
      }

      /// <summary>
      /// True when this installation is licensed to run the application.
      /// </summary>
      public static bool MayExecuteApp( int pAppID )
      {
         return Registration.MayExecuteApp( pAppID );
      }

      /// <summary>
      /// Only the device ID and name are carried over.
      /// </summary>
      private static Device mapToClass(SdlPaymentDevices pDevice)
      {
         return new Device()
         {
            PaymentDeviceID = pDevice.PaymentDeviceID,
            Name = pDevice.Name
         };
      }
   }
}
