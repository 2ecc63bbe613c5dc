/*
 * Stores and reloads license state (first use, last validation, last genuine check, use count,
 * daylight flag, connection id) as XML encrypted with the Windows data protection API. SaveState
 * writes the XML as raw UTF-16 bytes, encrypts them for the current Windows user and writes a
 * per-user file under the common application data folder. GetState reads that file back, decrypts
 * and parses it, and falls back to first-use defaults when no file is found. LoadFromApi and
 * SaveUsingAPI exchange the same state with the license server instead of the disk.
 */
using LicenseSpot.Framework;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace QopsModule.Helpers.License
{
    public class PatchedSecureStorage
    {
        private static readonly Encoding Utf8Encoder = Encoding.GetEncoding("UTF-8", new EncoderReplacementFallback(string.Empty), new DecoderExceptionFallback());

        /// <summary>
        /// Provides the serial number, API address, proxy and hardware id; when it reports IsEmpty,
        /// all file and API calls do nothing.
        /// </summary>
        private PatchedLicense license;

        internal PatchedSecureStorage(PatchedLicense lic)
        {
            license = lic;
        }

        /// <summary>
        /// Decryption uses CurrentUser scope, so only the Windows account that saved the file can
        /// read it. A missing XML node, a bad date or a decryption failure is wrapped in
        /// ExtendedLicenseException.
        /// </summary>
        internal LicenseState GetState()
        {
            try
            {
                LicenseState state = null;

                var doc = new XmlDocument();
                var data = LoadFile();

                if (data.Length > 0)
                {
                    var unprotected = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
                    string xml = GetString(unprotected);

                    doc.LoadXml(xml);

                    // DateTime.Parse reads the unpadded "Y-M-D H:m:s" text written by
                    // GetLicenseStateXml.
                    DateTime firstuse = DateTime.Parse(doc.DocumentElement.SelectSingleNode("FirstUse").InnerText);
                    DateTime lastValidation = DateTime.Parse(doc.DocumentElement.SelectSingleNode("LastValidation").InnerText);
                    DateTime lastIsGenuine = DateTime.Parse(doc.DocumentElement.SelectSingleNode("LastIsGenuine").InnerText);
                    // Text that bool.Parse rejects becomes false, and a bad Uses value becomes 0.
                    bool isDaylightSavings = PrimitiveConvert.ToBool(doc.DocumentElement.SelectSingleNode("IsDaylightSavingsTime").InnerText, false);
                    int uses = PrimitiveConvert.ToInt(doc.DocumentElement.SelectSingleNode("Uses").InnerText);

                    Guid connectionId = PrimitiveConvert.ToGuid((object)doc.DocumentElement.SelectSingleNode("ConnectionId").InnerText);

                    state = new LicenseState();
                    state.FirstUse = firstuse;

                    state.LastValidation = lastValidation;
                    state.IsDaylightSavingsTime = isDaylightSavings;
                    state.LastIsGenuine = lastIsGenuine;
                    state.Uses = uses;
                    state.ConnectionId = connectionId;
                }
                else
                {
                    state = new LicenseState();
                    // With no stored data, first use is now and both check times are one day back,
                    // so the first comparison sees them as already past.
                    state.FirstUse = Utility.LocalNow;

                    state.LastValidation = Utility.LocalNow.AddDays(-1);
                    state.IsDaylightSavingsTime = false;
                    state.LastIsGenuine = Utility.LocalNow.AddDays(-1);
                    state.Uses = 1;
                    state.ConnectionId = Guid.Empty;
                }

                return state;
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new ExtendedLicenseException("Unable to get access to the registry.", ex);
            }
            catch (Exception ex)
            {
                throw new ExtendedLicenseException("Unable to load information from Secure Storage.", ex);
            }
        }

        /// <summary>
        /// The optional user goes only into the file name; encryption is always for the account
        /// that runs the code.
        /// </summary>
        internal void SaveState(LicenseState state, string user = null)
        {
            try
            {
                string str = GetLicenseStateXml(state);
                var bytes = GetBytes(str);
                var encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
                string xmlEncrypt = GetString(encrypted);

                SaveFile(encrypted, user);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new ExtendedLicenseException("Unable to get access to the registry.", ex);
            }
            catch (Exception ex)
            {
                throw new ExtendedLicenseException("Unable to save information to Secure Storage.", ex);
            }
        }

        /// <summary>
        /// Dates are written with no zero padding and no fractions of a second; for example month
        /// 3, day 5, hour 9, minute 7 and second 2 give "-3-5 9:7:2". Element order does not matter
        /// because GetState reads nodes by name.
        /// </summary>
        private string GetLicenseStateXml(LicenseState state)
        {
            StringBuilder strXML = new StringBuilder();

            strXML.Append("<xml>");

            strXML.Append("<FirstUse>");
            strXML.Append(state.FirstUse.Year.ToString() + "-" + state.FirstUse.Month.ToString() + "-" + state.FirstUse.Day.ToString() + " " + state.FirstUse.Hour.ToString() + ":" + state.FirstUse.Minute.ToString() + ":" + state.FirstUse.Second.ToString());
            strXML.Append("</FirstUse>");

            strXML.Append("<LastValidation>");
            strXML.Append(state.LastValidation.Year.ToString() + "-" + state.LastValidation.Month.ToString() + "-" + state.LastValidation.Day.ToString() + " " + state.LastValidation.Hour.ToString() + ":" + state.LastValidation.Minute.ToString() + ":" + state.LastValidation.Second.ToString());
            strXML.Append("</LastValidation>");

            strXML.Append("<IsDaylightSavingsTime>");
            strXML.Append(state.IsDaylightSavingsTime.ToString());
            strXML.Append("</IsDaylightSavingsTime>");

            strXML.Append("<Uses>");
            strXML.Append(state.Uses.ToString());
            strXML.Append("</Uses>");

            strXML.Append("<ConnectionId>");
            strXML.Append(state.ConnectionId.ToString());
            strXML.Append("</ConnectionId>");

            strXML.Append("<LastIsGenuine>");
            strXML.Append(state.LastIsGenuine.Year.ToString() + "-" + state.LastIsGenuine.Month.ToString() + "-" + state.LastIsGenuine.Day.ToString() + " " + state.LastIsGenuine.Hour.ToString() + ":" + state.LastIsGenuine.Minute.ToString() + ":" + state.LastIsGenuine.Second.ToString());
            strXML.Append("</LastIsGenuine>");

            strXML.Append("</xml>");

            return strXML.ToString();
        }

        /// <summary>
        /// Returns an empty string when the license is empty; otherwise it returns the server's
        /// response for this serial and hardware id.
        /// </summary>
        public string LoadFromApi(string user)
        {
            string result = string.Empty;

            if (!license.IsEmpty)
            {
                var api = new LicenseSpotAPI(license.ApiUrl, license.Proxy);
                result = api.LicenseGetSecureStorage(license.SerialNumber, license.GetHardwareId(user));
            }

            return result;
        }

        /// <summary>
        /// Looks first for a file shared by all users, then for one named after
        /// Environment.UserName. If neither exists, or the license is empty, it returns an empty
        /// array, which GetState treats as first use.
        /// </summary>
        private byte[] LoadFile()
        {
            byte[] data = new byte[0];

            if (!license.IsEmpty)
            {
                string appPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string fullPath = string.Empty;
                string result = string.Empty;
                bool fileExists = false;

                fullPath = appPath + "\\IPManager\\IPManager-" + license.SerialNumber + ".config";

                if (File.Exists(fullPath))
                {
                    fileExists = true;
                }

                if (fileExists == false)
                {
                    fullPath = appPath + "\\IPManager\\IPManager-" + license.SerialNumber + "-" + Environment.UserName + ".config";

                    if (File.Exists(fullPath))
                    {
                        fileExists = true;
                    }
                }

                if (fileExists)
                {
                    var fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    BinaryReader br = new BinaryReader(fs);

                    data = new byte[fs.Length];

                    // The file length is read once to size the buffer, then the file is read one
                    // byte at a time.
                    for (long item = 0; item < fs.Length; item++)
                    {
                        data[item] = br.ReadByte();
                    }

                    fs.Close();
                    br.Close();

                    result = System.Text.Encoding.Default.GetString(data);
                }
            }

            return data;
        }

        private void SaveUsingAPI(LicenseState state, string user)
        {
            if (!license.IsEmpty)
            {
                var api = new LicenseSpotAPI(license.ApiUrl, license.Proxy);
                api.LicenseSetSecureStorage(license.SerialNumber, state.ConnectionId, state.FirstUse, state.IsDaylightSavingsTime, state.LastIsGenuine, state.LastValidation, state.Uses, license.GetHardwareId(user));
            }
        }

        /// <summary>
        /// FileMode.Create replaces any existing file. The name uses the user argument when given
        /// and Environment.UserName otherwise, but LoadFile looks only under Environment.UserName
        /// or the shared name.
        /// </summary>
        private void SaveFile(byte[] content, string user = null)
        {
            if (!license.IsEmpty)
            {
                string appPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                if (Directory.Exists(appPath + "\\IPManager") == false)
                {
                    Directory.CreateDirectory(appPath + "\\IPManager");
                }

                var fs = new FileStream(appPath + "\\IPManager\\IPManager-" + license.SerialNumber + "-" + (user ?? Environment.UserName) + ".config", FileMode.Create);
                BinaryWriter bw = new BinaryWriter(fs);

                bw.Write(content);

                fs.Close();
                bw.Close();
            }
        }

        #region Private Methods

        /// <summary>
        /// Copies the raw UTF-16 code units, two bytes per char; for example "&lt;xml&gt;" (5
        /// chars) becomes 10 bytes. It is not an encoding call.
        /// </summary>
        private byte[] GetBytes(string str)
        {
            byte[] bytes = new byte[str.Length * sizeof(char)];

            Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);

            return bytes;
        }

        /// <summary>
        /// Reverses GetBytes. An odd byte count makes BlockCopy throw, because the char buffer
        /// holds one byte fewer than is copied.
        /// </summary>
        private string GetString(byte[] bytes)
        {
            char[] chars = new char[bytes.Length / sizeof(char)];

            Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);

            return new string(chars);
        }

        #endregion
    }
}
