/*
 * Removes the HHDSPMC entry from the UpperFilters multi-string value of every device class key
 * under the machine's Control\Class registry key. It reports the result through its exit code: 0
 * when nothing was changed, 1 when at least one class was rewritten, and 2 when a registry error
 * stopped the run. Each class key is opened read-only and scanned, then reopened writable only
 * when the entry is present.
 */
using System;
using Microsoft.Win32;

namespace CleanSPMC
{
    class Program
    {
        static int Main(string[] args)
        {
            int cleaned = 0;

            Console.WriteLine("CleanSPMC v1.0 by Alex Example");
            Console.WriteLine("");
            Console.WriteLine("The software will remove all HHD Software Serial Port Monitor Control (SPMC)");
            Console.WriteLine("filters from registry. Use to after SerialMon.");
            Console.WriteLine("");
            Console.WriteLine("Checking HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Class");
            Console.WriteLine("");
            RegistryKey RK;

            try {
                RK = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class");
            }
            catch (System.IO.IOException E)
            {
                Console.WriteLine("{0}: {1}", E.GetType().Name, E.Message);
                // Returning 2 keeps error exits distinct from the 0 and 1 results.
                return 2;
            }
            // Get the subkeys
            foreach (var subKey in RK.GetSubKeyNames())
            {
                RegistryKey s = RK.OpenSubKey(subKey);

                string[] UpperFilters, NewUpperFilters;

                // Check for upperfilters
                UpperFilters = (String[])s.GetValue("UpperFilters");
                // Classes without an UpperFilters value yield null and are skipped.
                if (UpperFilters != null)
                {
                    // The empty name reads the key's default value, which is printed to identify
                    // the class.
                    Console.WriteLine("UpperFilter found for " + s.GetValue(""));

                    // Calculate size of new key
                    int new_size = 0;
                    bool found = false;
                    foreach (var filter in UpperFilters) {
                        // Upper-casing makes the match case-insensitive, so hhdspmc and HhdSpmc
                        // also match, and every matching entry is dropped, not just the first; for
                        // example {a, hhdspmc, b, HHDSPMC} gives new_size 2.
                        if (filter.ToUpper()!="HHDSPMC")
                            new_size++;
                        else
                            found = true;
                    }
                    // Are there any hhdspmc filters?
                    if (found)
                    {
                        Console.WriteLine(">> hhdspmc filter found");
                        // The first pass sizes the array so the copy fills it exactly, and the
                        // remaining filters keep their order.
                        NewUpperFilters = new string[new_size];

                        // Create new list of upperfilters
                        int q = 0;
                        foreach (var filter in UpperFilters)
                        {
                            if (filter.ToUpper() != "HHDSPMC")
                                NewUpperFilters[q++] = filter;
                        }

                        // Write new upperfilters to registry
                        try
                        {
                            RegistryKey W = RK.OpenSubKey(subKey, true);
                            // A string array is stored as a multi-string value; if every entry
                            // matched, an empty list is written rather than the value being
                            // deleted.
                            W.SetValue("UpperFilters", NewUpperFilters);
                            Console.WriteLine(">> hhdspmc filter removed successfully");
                            cleaned++;
                        }
                        catch (System.IO.IOException E)
                        {
                            Console.WriteLine("{0}: {1}", E.GetType().Name, E.Message);
                            // Returning inside the loop leaves any classes already rewritten
                            // changed.
                            return 2;
                        }
                        catch (System.Security.SecurityException E)
                        {
                            Console.WriteLine("{0}: {1}", E.GetType().Name, E.Message);
                            return 2;
                        }
                    }
                }
            }
            RK.Close();

            return cleaned>0?1:0;
        }
    }
}
