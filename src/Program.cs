/*
 * Turns the WMI power-management Enable flag on or off for I2C host controllers found by their
 * description text, then reads the flag back to confirm it. The first argument picks the value.
 * Each controller's PnP DeviceID from root\CIMV2, with "_0" appended, is matched against the
 * InstanceName of MSPower_DeviceEnable objects in root\WMI. Two controllers go through the same
 * lookup, write and verify steps, sharing instanceName and succeeded. "Failed" is printed unless
 * some read-back matched.
 */
using System;
using System.Linq;
using System.Management;

namespace i2cpwr
{
    class Program
    {
        static void Main(string[] args)
        {
            // Carries the name built by each PnP lookup into the write and verify loops that
            // follow it.
            string instanceName = null;
            // Set to true by any confirming read-back. With no arguments it stays false.
            bool succeeded = false;
            bool enable = false;

            if (args.Count() > 0)
            {
                // Only the exact string "0" disables; any other value, such as "false" or "00",
                // enables.
                enable = (args[0]=="0")?false: true;

                //
                // 取得の一例
                //
                try
                {
                    foreach (ManagementObject device in
                        new ManagementObjectSearcher(@"root\CIMV2",
                        "SELECT * FROM Win32_PnPEntity " +
                        "WHERE Description = 'Intel(R) Serial IO I2C Host Controller - A368'").Get())
                    {
                        // When several devices match, each pass overwrites instanceName, so the
                        // last one wins. The "_0" suffix gives the form compared with InstanceName
                        // below.
                        instanceName = (device["DeviceID"].ToString() + "_0");
                    }
                }
                catch (ManagementException e)
                {
                    System.Console.WriteLine(e.Message);
                }
                try
                {
                    var searcher = new ManagementObjectSearcher(@"root\WMI",
                    "SELECT * FROM MSPower_DeviceEnable");


                    // If no controller was found, instanceName is still null, so no instance matches and
                    // nothing is written.
                    foreach (ManagementObject instance in searcher.Get())
                    {
                        if (instance["InstanceName"].ToString() != instanceName)
                        {
                            continue;
                        }

                        // UpdateOnly makes Put change the existing instance and never create a new
                        // one.
                        var options = new PutOptions 
                        {
                            Type = PutType.UpdateOnly,
                        };
                        instance["Enable"] = enable;
                        instance.Put(options);
                        // Only the first instance whose name matches is written.
                        break;
                    }

                    // Get runs the query again, so the check sees the value as stored after Put,
                    // not the local object just changed.
                    foreach (ManagementObject instance in searcher.Get())
                    {
                        // Both name and stored value must match; if the value is unchanged,
                        // succeeded keeps its earlier state.
                        if (instance["InstanceName"].ToString() == instanceName &&
                            (bool)instance["Enable"] == enable)
                        {
                            System.Console.WriteLine("Success set Enable = {0}", enable);
                            succeeded = true;
                            break;
                        }
                    }
                }
                catch (ManagementException e)
                {
                    System.Console.WriteLine(e.Message);
                }

                // The second controller goes through the same lookup, write and verify steps. A
                // success in either pass leaves succeeded true.
                try
                {
                    foreach (ManagementObject device in
                        new ManagementObjectSearcher(@"root\CIMV2",
                        "SELECT * FROM Win32_PnPEntity " +
                        "WHERE Description = 'Intel(R) Serial IO I2C Host Controller - 9DE8'").Get())
                    {
                        instanceName = (device["DeviceID"].ToString() + "_0");
                    }
                }
                catch (ManagementException e)
                {
                    System.Console.WriteLine(e.Message);
                }

                try
                {
                    var searcher = new ManagementObjectSearcher(@"root\WMI",
                    "SELECT * FROM MSPower_DeviceEnable");


                    foreach (ManagementObject instance in searcher.Get())
                    {
                        if (instance["InstanceName"].ToString() != instanceName)
                        {
                            continue;
                        }

                        var options = new PutOptions
                        {
                            Type = PutType.UpdateOnly,
                        };
                        instance["Enable"] = enable;
                        instance.Put(options);
                        break;
                    }

                    foreach (ManagementObject instance in searcher.Get())
                    {
                        if (instance["InstanceName"].ToString() == instanceName &&
                            (bool)instance["Enable"] == enable)
                        {
                            System.Console.WriteLine("Success set Enable = {0}", enable);
                            succeeded = true;
                            break;
                        }
                    }
                }
                catch (ManagementException e)
                {
                    System.Console.WriteLine(e.Message);
                }
            }
            // Reached with succeeded false when no argument was given or no read-back confirmed
            // the value.
            if(!succeeded)
                System.Console.WriteLine("Failed");
        }
    }
}
