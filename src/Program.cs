/*
 * Sets up a product's trial period from three arguments: manufacturer, product name and trial
 * length in days. Main builds the product's registry path under HKLM and a marker file path in the
 * system directory, then uses TrialControl to store an encrypted end date and create the hidden
 * file. Both are written together only when neither exists. If only one is present, the missing
 * file is recreated, or the registry value is set to the expired state.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.IO;
namespace Trial
{
    class Program
    {
        static void Main(string[] args)
        {
            string Manufacturer = "Advantech";
            string ProductName = "SUSIAccess";
            int TrialDays = -1;
            if (args == null || args.Length <= 0 || args[0] == "-h")
            {
                ShowTips();
                return;
            }
            if (args.Length != 3)
            {
                ShowTips();
                return;
            }

            Manufacturer = args[0];
            ProductName = args[1];
            // A non-numeric count makes TryParse set TrialDays to 0, so the end date becomes
            // today. Only a negative count ends the run here.
            int.TryParse(args[2], out TrialDays);
            if (TrialDays < 0)
                return;
            DateTime currentDate = DateTime.Today;
            DateTime trialTime= currentDate.AddDays(TrialDays);
            string trialFilePath = string.Format("sys{0}{1}.oem", Manufacturer, ProductName);
          
            //  syssusiaccess.oem
            trialFilePath = Path.Combine(System.Environment.SystemDirectory, trialFilePath);
            string subKeyPath = string.Format(@"Software\{0}\{1}", Manufacturer, ProductName);
            RegistryKey registrySubKey = Registry.LocalMachine.OpenSubKey(subKeyPath, true);
            if (registrySubKey == null)
                registrySubKey = Registry.LocalMachine.CreateSubKey(subKeyPath);
            // For example, the arguments A B 30 on a clean machine take this branch and store
            // today plus 30 days. A marker file with no value takes the last branch and stores the
            // expired state instead.
            if (!registrySubKey.GetValueNames().Contains("TrialVerEndDate") && !File.Exists(trialFilePath))
            {
                registrySubKey.SetValue("TrialVerEndDate", TrialControl.Encrypt(trialTime.ToShortDateString()));
                TrialControl.TrialVersionFile(trialFilePath);
            }
            else if (!File.Exists(trialFilePath))
            {
                TrialControl.TrialVersionFile(trialFilePath);
            }
            else if (!registrySubKey.GetValueNames().Contains("TrialVerEndDate"))
            {
                registrySubKey.SetValue("TrialVerEndDate", TrialControl.Encrypt("Already Expired"));
            }
           
             registrySubKey.Close();
        }
        private static void ShowTips()
        {
            Console.WriteLine("Usage: Trial [Manufacturer] [ProductName] [Trial Days]");
        }
    }

}
