/*
 * Holds the trial logic. IsExpired reads the product's registry value, decrypts it and classifies
 * it as "Already Expired", "Already Activate" or a short date. Encrypt and Decrypt convert strings
 * to and from Base64 DES ciphertext, using the static byte array as both key and IV, so the stored
 * value must come from Encrypt with the same bytes. A stored date outside the 1 to 31 day window
 * is overwritten with the encrypted expired marker. Later calls then return true without parsing a
 * date. TrialVersionFile creates the hidden marker file checked by the setup program.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Trial
{
    public static class TrialControl
    {
        /// <summary>
        /// DES needs an 8-byte key and IV, and this 8-character ASCII string gives exactly eight
        /// bytes.
        /// </summary>
        private static byte[] bytes = Encoding.ASCII.GetBytes("ChangeMe");
        public static bool IsExpired(string manufacturer, string productname)
        {
            string subKeyPath = string.Format(@"Software\{0}\{1}", manufacturer, productname);
            // The key is opened writable because an out-of-range date is replaced below.
            RegistryKey registrySubKey = Registry.LocalMachine.OpenSubKey(subKeyPath, true);
            //  Check subKey exist or not
            if (registrySubKey == null)
                return true;
            //  Check registy TrialVerEndDate exist or not?
            if (registrySubKey.GetValue("TrialVerEndDate") ==null)
            {
                return true;
            }
            
            string TrialVerEndDate = registrySubKey.GetValue("TrialVerEndDate").ToString();
            string RegistryVerEndDate = string.Empty;
            //  Registry value is none 
            if (string.Compare(TrialVerEndDate, "None") == 0 || TrialVerEndDate == null)
            {
                return true;
            }

            try
            {
                // Text that is not valid Base64, or ciphertext with bad padding, makes Decrypt
                // throw, and that counts as expired.
                RegistryVerEndDate = Decrypt(TrialVerEndDate);
            }
            catch
            {
                return true;
            }
           
            //  Check Already expire or not
            if (string.Compare(RegistryVerEndDate, "Already Expired") == 0)
            {
                return true;
            }
            //  Already activate
            if (string.Compare(RegistryVerEndDate, "Already Activate") == 0)
            {
                return false;
            }
            else
            {
                // For example, a stored end date ten days ahead gives a remainTime of 10 days,
                // which is inside the window, so the method returns false.
                DateTime trialTime=DateTime.Today, registryTime;
                //  Check value is valid datetime
                if (!DateTime.TryParse(RegistryVerEndDate, out registryTime))
                {
                    return true;
                }
                //  Get trial date - now date   if expire remain less and equal 0day, expire
                //  Change trial ver end time 
                TimeSpan remainTime = registryTime - trialTime;

                // An end date of today or earlier, or more than 31 days ahead, is expired, and the
                // expired state is stored permanently. Both values are midnight dates here, so
                // TotalDays prints a whole number that int.Parse accepts.
                if (int.Parse(remainTime.TotalDays.ToString()) <= 0 || int.Parse(remainTime.TotalDays.ToString())>31)
                {
                    string expireDate = Encrypt("Already Expired");
                    registrySubKey.SetValue("TrialVerEndDate", expireDate);
                    return true;
                }
                return false;
            }
        }
        public static void TrialVersionFile(string filepath)
        {
            try
            {
                FileStream fs = null;
                StreamWriter sw = null;
                // An existing file keeps its content, but the Hidden attribute is applied in
                // either case.
                if (!File.Exists(filepath))
                {
                    fs = new FileStream(filepath, FileMode.Create, FileAccess.Write);
                    sw = new StreamWriter(fs);
                    sw.WriteLine("TrialVersion");
                    sw.Close();
                    fs.Close();
                }

                //  設置檔案屬性為關藏
                File.SetAttributes(filepath, FileAttributes.Hidden);
            }
            catch (Exception e)
            {
                // Errors such as denied access to the system directory are printed rather than
                // thrown, so Main carries on.
                Console.WriteLine(e.Message);
            }
        }
        public static string Decrypt(string cryptedString)
        {
            // An empty stored value is rejected here, before any decoding.
            if (string.IsNullOrEmpty(cryptedString))
            {
                throw new ArgumentNullException
                   ("The string which needs to be decrypted can not be null.");
            }
            DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();
            // The input must be Base64 produced by Encrypt; otherwise this throws FormatException.
            MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(cryptedString));
            CryptoStream cryptoStream = new CryptoStream(memoryStream, 
                cryptoProvider.CreateDecryptor(bytes, bytes), CryptoStreamMode.Read);
            StreamReader reader = new StreamReader(cryptoStream);
            return reader.ReadToEnd();
        }

        public static string Encrypt(string originalString)
        {
            if (String.IsNullOrEmpty(originalString))
            {
                throw new ArgumentNullException
                   ("The string which needs to be encrypted can not be null.");
            }
            DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();
            MemoryStream memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, 
                cryptoProvider.CreateEncryptor(bytes, bytes), CryptoStreamMode.Write);
            StreamWriter writer = new StreamWriter(cryptoStream);
            writer.Write(originalString);
            writer.Flush();
            // FlushFinalBlock writes the padded last block. GetBuffer can be longer than the data
            // written, so only Length bytes are encoded.
            cryptoStream.FlushFinalBlock();
            writer.Flush();
            return Convert.ToBase64String(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);
        }
    }
}
