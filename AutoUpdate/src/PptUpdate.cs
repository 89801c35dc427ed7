/*
 * Cleans and rebuilds the current user's registry entries for a PowerPoint add-in after an update.
 * ReStructPPTReg deletes a temp folder and the local application cache, then calls ClearPPTReg and
 * WritePPTRegister, in that order. ClearPPTReg removes the add-in key, and scans three VSTA/VSTO
 * roots for subkeys whose values equal fixed strings. WritePPTRegister reads PPTRegInfo.xml from
 * the versioned install folder named by FrmUpdate.AppPath and FrmUpdate.Version. It deserializes
 * the file into the PPTRegInfo classes below and writes one add-in key plus two new GUID-named
 * keys. All registry paths are relative to HKEY_CURRENT_USER. Each public method logs its errors
 * instead of throwing.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Xml.Serialization;
using System.IO;
using System.Windows.Forms;

namespace AutoUpdate
{
    /// <summary>
    /// DORVILIO_PPT项目的更新函数集合
    /// </summary>
    public class ReStructPPT
    {
        /// <summary>
        /// One logger per class, named after ReStructPPT, shared by every static method here.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #region PPT插件 注册表基本路径
        /// <summary>
        /// Paths under HKEY_CURRENT_USER that are read by both ClearPPTReg and WritePPTRegister.
        /// They are public, static and not readonly, so a change made elsewhere before a call is
        /// what both methods will use.
        /// </summary>
        public static string pptBaseRegPath = @"SOFTWARE\Microsoft\Office\PowerPoint\Addins";
        public static string vstaBaseRegPath = @"SOFTWARE\Microsoft\VSTA\Solutions";
        public static string vsiBaseRegPath = @"Software\Microsoft\VSTO\Security\Inclusion";
        public static string vsBaseRegPath = @"Software\Microsoft\VSTO\SolutionMetadata";
        #endregion

        #region 强制清理注册表，重构XXT_PPT所需信息
        /// <summary>
        /// 强制清理注册表，重构XXT_PPT所需信息
        /// </summary>
        /// <param name="temPath">temp Path the value of Registry before</param>
        public static void ReStructPPTReg(string temPath)
        {
            // The steps run in order inside one try. A temp package that is already gone is
            // passed over. If deleting it throws, for example because the folder is locked, the
            // cache delete, clear and rewrite are all skipped and the error is only logged.
            try
            {
                //删除temp包
                if (Directory.Exists(temPath))
                    Directory.Delete(temPath, true);
                //删除本地所有Application缓存
                string appCache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apps", "2.0");
                // This is the per-user folder LocalApplicationData\Apps\2.0. A missing folder is
                // skipped; if it exists, its whole tree is removed.
                if (Directory.Exists(appCache))
                    Directory.Delete(appCache, true);

                // The clear runs before the write because WritePPTRegister makes fresh GUID-named
                // keys on every call. Without the clear, each run would add another VSTA and
                // inclusion entry next to the old ones, as far as the old ones match the strings
                // ClearPPTReg looks for.
                ClearPPTReg();
                WritePPTRegister();
            }
            catch (Exception ex)
            {
                // Message and stack trace are logged separately; the caller is not told of the
                // failure.
                log.Error("重构PPT注册表以及清理本地缓存出错" + ex.Message);
                log.Error(ex.StackTrace);
            }
        }
        #endregion

        #region 清理本地XXT_PPT注册表
        /// <summary>
        /// Deletes the add-in key, then walks the VSTA Solutions, SolutionMetadata and Security
        /// Inclusion roots. In each root it deletes every subkey holding the matching value. Errors
        /// are logged and end the whole cleanup at that point, so keys not yet reached stay.
        /// </summary>
        public static void ClearPPTReg()
        {
            try
            {
                //1.开始清理本地XXT_PPT注册表
                //暂时只针对Office程序存放注册表情况
                RegistryKey regCU = Registry.CurrentUser;
                // The key is opened writable only to test that it exists. Its handle is closed
                // before DeleteSubKeyTree removes the key with all its children.
                RegistryKey regSub = regCU.OpenSubKey(pptBaseRegPath + "\\dorvilioMagazine", true);
                if (regSub != null)
                {
                    regSub.Close();
                    regCU.DeleteSubKeyTree(pptBaseRegPath + "\\dorvilioMagazine");
                }

                // Each root is checked against a different value name: ProductName under VSTA,
                // Description under SolutionMetadata, Url under Inclusion. The basepath
                // comparisons below pick which test applies.
                ArrayList arrRegPath = new ArrayList();
                arrRegPath.Add(vstaBaseRegPath);
                arrRegPath.Add(vsBaseRegPath);
                arrRegPath.Add(vsiBaseRegPath);

                for (int i = 0; i < arrRegPath.Count; i++)
                {
                    string basepath = arrRegPath[i].ToString();
                    // A root that does not exist yet gives null, and that root is skipped.
                    regSub = regCU.OpenSubKey(arrRegPath[i].ToString(), true);
                    if (regSub != null)
                    {
                        // Subkey names are copied into an array first, so deleting subkeys later
                        // does not change the list being iterated.
                        string[] subKeyNames = regSub.GetSubKeyNames();
                        regSub.Close();
                        foreach (string subKeyName in subKeyNames)
                        {
                            // Each subkey is reopened by its full path to read its value names.
                            regSub = regCU.OpenSubKey(basepath + "\\" + subKeyName, true);
                            string[] valueName = regSub.GetValueNames();
                            foreach (string name in valueName)
                            {
                                // Both the value name and its data are lowered before comparing,
                                // so a value "ProductName" whose data matches in any letter case
                                // counts. The value name must also belong to the current root.
                                if (name.ToLower() == "productname" && basepath == vstaBaseRegPath)
                                {
                                    if (regSub.GetValue(name).ToString().ToLower() == "telvivik.mobileplatform.xxtmagazine")
                                    {
                                        regCU.DeleteSubKeyTree(vstaBaseRegPath + "\\" + subKeyName);
                                        // After a delete, the break stops the value scan for this
                                        // subkey, and the loop moves on to the next saved name.
                                        break;
                                    }
                                }
                                if (name.ToLower() == "description" && basepath == vsBaseRegPath)
                                {
                                    if (regSub.GetValue(name).ToString().ToLower() == "xxtmagazine")
                                    {
                                        regCU.DeleteSubKeyTree(vsBaseRegPath + "\\" + subKeyName);
                                        break;
                                    }
                                }
                                if (name.ToLower() == "url" && basepath == vsiBaseRegPath)
                                {
                                    if (regSub.GetValue(name).ToString().ToLower() == "file:///c:/program files/dorvilio/ppt/xxtmagazine.vsto")
                                    {
                                        regCU.DeleteSubKeyTree(vsiBaseRegPath + "\\" + subKeyName);
                                        break;
                                    }
                                }
                            }
                            // The handle opened for this subkey is closed whether or not its key
                            // was deleted.
                            regSub.Close();
                        }
                        regCU.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in the scan, including one from a subkey that fails to open, ends
                // up here.
                log.Error("清理注册表出错" + ex.Message);
                log.Error(ex.StackTrace);
            }
        }
        #endregion

        /// <summary>
        /// Rebuilds the add-in registry entries from PPTRegInfo.xml. If the file is missing, it
        /// returns without writing anything. It writes the Addins key named by the file, then one
        /// new GUID key under VSTA Solutions and one under Security Inclusion.
        /// </summary>
        public static void WritePPTRegister()
        {
            try
            {
                // AppPath is joined without a separator, so it must end in a backslash. Example:
                // AppPath "D:\App\" and Version "1.2" give D:\App\Application
                // Files\dorvilioMagazine_1.2\PPTRegInfo.xml.
                string fileName = FrmUpdate.AppPath + @"Application Files\dorvilioMagazine_" + FrmUpdate.Version + @"\PPTRegInfo.xml";
                // With no info file for this version, nothing is written and nothing is logged.
                if (!File.Exists(fileName))
                    return;
                XmlSerializer xs = new XmlSerializer(typeof(PPTRegInfo));
                System.Xml.XmlReaderSettings settings = new System.Xml.XmlReaderSettings();
                // With no resolver, the reader does not fetch external DTDs or entities while it
                // parses the file.
                settings.XmlResolver = null;
                PPTRegInfo RegInfo;
                using (FileStream stream = File.OpenRead(fileName))
                using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(stream, settings))
                    RegInfo = xs.Deserialize(reader) as PPTRegInfo;
                // A missing child element leaves its property null. The first use of it below then
                // throws, and any keys already written stay in place.
                DORVILIOMagazine dorvilioMagazine = RegInfo.dorvilioMagazine;
                VSTA vsta = RegInfo.vsta;
                VSTOSecurity vsts = RegInfo.vs;
                #region 开始重建PPT注册表
                RegistryKey regCU = Registry.CurrentUser;
                // CreateSubKey opens the root writable, or makes the root if it is missing.
                RegistryKey regSub = regCU.CreateSubKey(pptBaseRegPath);
                string strsubKey = dorvilioMagazine.Subkey;
                // CreateSubKey opens the key if it already exists, and makes each root that Office
                // has not made yet. The reopen by path below gives a writable handle.
                regSub.CreateSubKey(strsubKey).Close();
                regSub.Close();
                regSub = regCU.OpenSubKey(pptBaseRegPath + "\\" + strsubKey, true);
                // String values are stored as REG_SZ; a null property here throws and goes to the
                // catch.
                regSub.SetValue("Description", dorvilioMagazine.Description);
                regSub.SetValue("FriendlyName", dorvilioMagazine.FriendlyName);
                // LoadBehavior is the only value written as a DWORD.
                regSub.SetValue("LoadBehavior", dorvilioMagazine.LoadBehavior, RegistryValueKind.DWord);
                regSub.SetValue("Manifest", dorvilioMagazine.Manifest);
                regSub.Close();

                regSub = regCU.CreateSubKey(vstaBaseRegPath);
                // A fresh GUID names the key on every call, so repeated runs never reuse a key
                // name.
                strsubKey = Guid.NewGuid().ToString();
                regSub.CreateSubKey(strsubKey).Close();
                regSub.Close();
                regSub = regCU.OpenSubKey(vstaBaseRegPath + "\\" + strsubKey, true);
                regSub.SetValue("ApplicationID", "file:///C:/Program%20Files/dorvilio/ppt/dorvilioMagazine.vsto#dorvilioMagazine.vsto, Version=" + vsta.Version + ", Culture=neutral, PublicKeyToken=" + vsta.Token + ", processorArchitecture=msil/dorvilioMagazine.dll, Version=" + vsta.Version + ", Culture=neutral, PublicKeyToken=" + vsta.Token + ", processorArchitecture=msil, type=win32");
                byte[] tp = { 0x71, 0xA2, 0xC5, 0x91, 0x66, 0x60, 0xD0, 0x48 };
                // A fixed 8-byte value is written as REG_BINARY, the same on every run.
                regSub.SetValue("LastCheckedTime", tp, RegistryValueKind.Binary);
                regSub.SetValue("ProductName", vsta.ProductName);
                // Same identity as ApplicationID, but with no version.
                regSub.SetValue("SubscriptionID", "dorvilioMagazine.vsto, Culture=neutral, PublicKeyToken=" + vsta.Token + ", processorArchitecture=msil");
                // These three come from string properties in the XML and are stored as REG_SZ
                // text, not numbers.
                regSub.SetValue("UpdateEnabled", vsta.UpdateEnabled);
                regSub.SetValue("UpdateInterval", vsta.UpdateInterval);
                regSub.SetValue("UpdateIntervalUnits", vsta.UpdateIntervalUnits);
                regSub.SetValue("Url", vsta.Url);
                regSub.Close();

                regSub = regCU.CreateSubKey(vsiBaseRegPath);
                strsubKey = Guid.NewGuid().ToString();
                regSub.CreateSubKey(strsubKey).Close();
                regSub.Close();
                regSub = regCU.OpenSubKey(vsiBaseRegPath + "\\" + strsubKey, true);
                regSub.SetValue("Url", vsts.Url);
                // The key is stored as RSA XML text: for example, PublicKey "M" and Exponent "E"
                // give <RSAKeyValue><Modulus>M</Modulus><Exponent>E</Exponent></RSAKeyValue>.
                regSub.SetValue("PublicKey", "<RSAKeyValue><Modulus>" + vsts.PublicKey + "</Modulus><Exponent>" + vsts.Exponent + "</Exponent></RSAKeyValue>");
                regSub.Close();
                #endregion
            }
            catch (Exception ex)
            {
                // Keys written before the failing step stay in the registry.
                log.Error("重写注册表出错" + ex.Message);
                log.Error(ex.StackTrace);
            }
        }
    }

    #region 定义强制清理注册表，重构XXT_PPT所需信息的类
    /// <summary>
    /// PPT注册表信息
    /// </summary>
    [Serializable] //将类序列化
    [XmlRoot("PPTRegInfo")] //序列化类名
    public class PPTRegInfo
    {
        /// <summary>
        /// Element names match case-sensitively in XmlSerializer. A child with another name is
        /// ignored, and its property is left null.
        /// </summary>
        [XmlElement("DORVILIOMagazine")]
        public DORVILIOMagazine dorvilioMagazine { get; set; }
        [XmlElement("VSTA")]
        public VSTA vsta { get; set; }
        [XmlElement("VSTOSecurity")]
        public VSTOSecurity vs { get; set; }
        /// <summary>
        /// Read with the rest of the file, but WritePPTRegister writes nothing from it.
        /// </summary>
        [XmlElement("VSTOSMdata")]
        public VSTOSMdata vm { get; set; }
    }

    /// <summary>
    /// DORVILIO_PPT信息
    /// </summary>
    [XmlRoot("DORVILIOMagazine")] //序列化类名
    public class DORVILIOMagazine
    {
        /// <summary>
        /// Subkey becomes the key name under the PowerPoint Addins root.
        /// </summary>
        [XmlElement("Subkey")]
        public string Subkey { get; set; }
        [XmlElement("Description")]
        public string Description { get; set; }
        [XmlElement("FriendlyName")]
        public string FriendlyName { get; set; }
        /// <summary>
        /// This must be an integer in the XML; other text makes Deserialize throw.
        /// </summary>
        [XmlElement("LoadBehavior")]
        public int LoadBehavior { get; set; }
        [XmlElement("Manifest")]
        public string Manifest { get; set; }
    }

    /// <summary>
    /// VSTA解决方案信息
    /// </summary>
    [XmlRoot("VSTA")] //序列化类名
    public class VSTA
    {
        /// <summary>
        /// Version and Token are each placed twice into ApplicationID, and Token again into
        /// SubscriptionID.
        /// </summary>
        [XmlElement("Version")]
        public string Version { get; set; }
        [XmlElement("Token")]
        public string Token { get; set; }
        [XmlElement("ProductName")]
        public string ProductName { get; set; }
        [XmlElement("UpdateEnabled")]
        public string UpdateEnabled { get; set; }
        [XmlElement("UpdateInterval")]
        public string UpdateInterval { get; set; }
        [XmlElement("UpdateIntervalUnits")]
        public string UpdateIntervalUnits { get; set; }
        [XmlElement("Url")]
        public string Url { get; set; }
    }

    /// <summary>
    /// VSTO安全信息
    /// </summary>
    [XmlRoot("VSTOSecurity")] //序列化类名
    public class VSTOSecurity
    {
        /// <summary>
        /// Url goes unchanged into the inclusion key; PublicKey and Exponent are wrapped as Modulus
        /// and Exponent.
        /// </summary>
        [XmlElement("Url")]
        public string Url { get; set; }
        [XmlElement("PublicKey")]
        public string PublicKey { get; set; }
        [XmlElement("Exponent")]
        public string Exponent { get; set; }
    }

    /// <summary>
    /// VSTO解决方案元数据
    /// </summary>
    [XmlRoot("VSTOSMdata")] //序列化类名
    public class VSTOSMdata
    {
        /// <summary>
        /// These element names start in lower case except PreferredClr, and the XML must match that
        /// case.
        /// </summary>
        [XmlElement("addInName")]
        public string addInName { get; set; }
        [XmlElement("description")]
        public string description { get; set; }
        [XmlElement("loadBehavior")]
        public int loadBehavior { get; set; }
        [XmlElement("friendlyName")]
        public string friendlyName { get; set; }
        [XmlElement("officeApplication")]
        public string officeApplication { get; set; }
        [XmlElement("PreferredClr")]
        public string PreferredClr { get; set; }
        [XmlElement("targetVersion")]
        public string targetVersion { get; set; }
    }
    #endregion

}
