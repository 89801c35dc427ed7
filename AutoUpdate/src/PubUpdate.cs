/*
 * Cleans, checks and rebuilds the current user's registry entries for a Publisher add-in, in the
 * same shape as the PowerPoint code. ReStructPubReg deletes a temp folder and the local
 * application cache, then runs ClearPubReg and WritePubRegister in that order. ClearPubReg deletes
 * the add-in key, and scans the VSTA Solutions, SolutionMetadata and Security Inclusion roots for
 * matching subkeys. CheckPubReg runs the same scan but only logs what it finds. WritePubRegister
 * deserializes PubRegInfo.xml into the AutoUpdate.dorvilioPublisher classes and writes one add-in
 * key and two GUID-named keys.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Xml.Serialization;
using System.IO;

namespace AutoUpdate
{
    /// <summary>
    /// DORVILIO_Publisher项目的更新函数集合
    /// </summary>
    public class ReStructPub
    {
        /// <summary>
        /// Logger named after ReStructPub, used by all its methods.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);


        #region dorvilioPublisher 注册表基本路径
        /// <summary>
        /// Only the Addins root differs from the PowerPoint paths. The three VSTA/VSTO roots are
        /// shared, and the values tested inside them are what tell the two add-ins apart.
        /// </summary>
        public static string pubBaseRegPath = @"SOFTWARE\Microsoft\Office\Publisher\Addins";
        public static string vstaBaseRegPath = @"SOFTWARE\Microsoft\VSTA\Solutions";
        public static string vsiBaseRegPath = @"Software\Microsoft\VSTO\Security\Inclusion";
        public static string vsBaseRegPath = @"Software\Microsoft\VSTO\SolutionMetadata";
        #endregion

        #region 强制清理注册表，重构XXT_PUB所需信息
        /// <summary>
        /// 强制清理注册表，重构XXT_Publisher所需信息
        /// </summary>
        /// <param name="temPath">temp Path the value of Registry before</param>
        public static void ReStructPubReg(string temPath)
        {
            // The steps run in order inside one try. A temp package that is already gone is
            // passed over. If deleting it throws, the cache delete, clear and rewrite are all
            // skipped and the error is only logged.
            try
            {
                //删除temp包
                if (Directory.Exists(temPath))
                    Directory.Delete(temPath, true);
                //删除本地所有Application缓存
                string appCache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apps", "2.0");
                // Path is LocalApplicationData\Apps\2.0; it is only removed if present.
                if (Directory.Exists(appCache))
                    Directory.Delete(appCache, true);

                // Clear before write, so GUID keys from earlier runs that match the fixed strings
                // are gone before new ones are made.
                ClearPubReg();
                WritePubRegister();
            }
            catch (Exception ex)
            {
                // Errors are only logged; the caller cannot tell that the rebuild failed.
                log.Error("重构Publisher注册表以及清理本地缓存出错" + ex.Message);
                log.Error(ex.StackTrace);
            }
        }
        #endregion

        #region CheckRegistry
        /// <summary>
        /// 强检XXT_PUB所需注册表，检查是否重新拉取安装包完成
        /// </summary>
        public static void CheckPubReg()
        {
            //1.厚重检查，检查注册表中压根就不存在XXT_PUB的信息
            //暂时只针对Office程序存放注册表情况
            RegistryKey regCU = Registry.CurrentUser;
            // CheckPubReg still deletes the add-in key, as ClearPubReg does. It has no try, so a
            // registry error here or in the scan reaches the caller.
            RegistryKey regSub = regCU.OpenSubKey(pubBaseRegPath + "\\dorvilioPublisher", true);
            if (regSub != null)
            {
                regSub.Close();
                regCU.DeleteSubKeyTree(pubBaseRegPath + "\\dorvilioPublisher");
            }

            // It scans the same three roots as ClearPubReg, each with its own value name.
            ArrayList arrRegPath = new ArrayList();
            arrRegPath.Add(vstaBaseRegPath);
            arrRegPath.Add(vsBaseRegPath);
            arrRegPath.Add(vsiBaseRegPath);

            for (int i = 0; i < arrRegPath.Count; i++)
            {
                string basepath = arrRegPath[i].ToString();
                // A root that is missing gives null and is skipped.
                regSub = regCU.OpenSubKey(arrRegPath[i].ToString(), true);
                if (regSub != null)
                {
                    // Names are copied before the root handle is closed, and each subkey is then
                    // opened by full path.
                    string[] subKeyNames = regSub.GetSubKeyNames();
                    regSub.Close();
                    foreach (string subKeyName in subKeyNames)
                    {
                        regSub = regCU.OpenSubKey(basepath + "\\" + subKeyName, true);
                        string[] valueName = regSub.GetValueNames();
                        foreach (string name in valueName)
                        {
                            // Case-insensitive on both name and data. A match is logged with its
                            // full path and left in place, not deleted.
                            if (name.ToLower() == "productname" && basepath == vstaBaseRegPath)
                            {
                                if (regSub.GetValue(name).ToString().ToLower() == "telvivik.mobileplatform.xxtpublisher")
                                {
                                    // The message names the VSTA path of the subkey that still
                                    // holds the product name.
                                    log.Info(vstaBaseRegPath + "\\" + subKeyName + "未删除");
                                    // One log line per subkey at most, since the break ends its
                                    // value scan.
                                    break;
                                }
                            }
                            if (name.ToLower() == "description" && basepath == vsBaseRegPath)
                            {
                                if (regSub.GetValue(name).ToString().ToLower() == "xxtpublisher")
                                {
                                    // Logs a SolutionMetadata entry whose Description still
                                    // matches.
                                    log.Info(vsBaseRegPath + "\\" + subKeyName + "未删除");
                                    break;
                                }
                            }
                            if (name.ToLower() == "url" && basepath == vsiBaseRegPath)
                            {
                                if (regSub.GetValue(name).ToString().ToLower() == "file:///c:/program files/dorvilio/publisher/xxtpublisher.vsto")
                                {
                                    // Logs an inclusion entry whose Url still matches the fixed
                                    // file URL, compared after lowering.
                                    log.Info(vsiBaseRegPath + "\\" + subKeyName + "未删除");
                                    break;
                                }
                            }
                        }
                        // The subkey handle is closed after each scan.
                        regSub.Close();
                    }
                }
            }
            // Closes the current-user root handle once, after all three roots are done.
            regCU.Close();
        }
        #endregion

        #region 清理本地XXT_PUB注册表
        /// <summary>
        /// Same steps as CheckPubReg, but matching subkeys are deleted. Every error is caught and
        /// logged, and cleanup stops at the first failure.
        /// </summary>
        public static void ClearPubReg()
        {
            try
            {
                //1.开始清理本地XXT_PUB注册表
                //暂时只针对Office程序存放注册表情况
                RegistryKey regCU = Registry.CurrentUser;
                // The add-in key is opened only to see if it exists. The handle is closed before
                // the tree delete.
                RegistryKey regSub = regCU.OpenSubKey(pubBaseRegPath + "\\dorvilioPublisher", true);
                if (regSub != null)
                {
                    regSub.Close();
                    regCU.DeleteSubKeyTree(pubBaseRegPath + "\\dorvilioPublisher");
                }

                ArrayList arrRegPath = new ArrayList();
                arrRegPath.Add(vstaBaseRegPath);
                arrRegPath.Add(vsBaseRegPath);
                arrRegPath.Add(vsiBaseRegPath);
                // Each pass handles one root; basepath decides which value name counts for it.
                for (int i = 0; i < arrRegPath.Count; i++)
                {
                    string basepath = arrRegPath[i].ToString();
                    // Missing roots give null and are skipped.
                    regSub = regCU.OpenSubKey(arrRegPath[i].ToString(), true);
                    if (regSub != null)
                    {
                        // The array copy keeps the loop stable while subkeys are deleted.
                        string[] subKeyNames = regSub.GetSubKeyNames();
                        regSub.Close();
                        foreach (string subKeyName in subKeyNames)
                        {
                            regSub = regCU.OpenSubKey(basepath + "\\" + subKeyName, true);
                            string[] valueName = regSub.GetValueNames();
                            foreach (string name in valueName)
                            {
                                if (name.ToLower() == "productname" && basepath == vstaBaseRegPath)
                                {
                                    // For example, ProductName data in any letter case that lowers
                                    // to the fixed string causes the whole VSTA subkey to be
                                    // deleted.
                                    if (regSub.GetValue(name).ToString().ToLower() == "telvivik.mobileplatform.xxtpublisher")
                                    {
                                        regCU.DeleteSubKeyTree(vstaBaseRegPath + "\\" + subKeyName);
                                        // The break leaves the value loop once the subkey is gone.
                                        break;
                                    }
                                }
                                if (name.ToLower() == "description" && basepath == vsBaseRegPath)
                                {
                                    if (regSub.GetValue(name).ToString().ToLower() == "xxtpublisher")
                                    {
                                        // SolutionMetadata subkeys are matched on Description.
                                        regCU.DeleteSubKeyTree(vsBaseRegPath + "\\" + subKeyName);
                                        break;
                                    }
                                }
                                if (name.ToLower() == "url" && basepath == vsiBaseRegPath)
                                {
                                    if (regSub.GetValue(name).ToString().ToLower() == "file:///c:/program files/dorvilio/publisher/xxtpublisher.vsto")
                                    {
                                        // Inclusion subkeys are matched on the exact lowered file
                                        // URL, including its spaces.
                                        regCU.DeleteSubKeyTree(vsiBaseRegPath + "\\" + subKeyName);
                                        break;
                                    }
                                }
                            }
                            // Each subkey's handle is closed, whether or not its key was deleted.
                            regSub.Close();
                        }
                    }
                }
                // The current-user root handle is closed once, after all roots are done.
                regCU.Close();
            }
            catch (Exception ex)
            {
                // Message and stack trace are logged; cleanup ends at the failing key.
                log.Error("清理PUB注册表出错" + ex.Message);
                log.Error(ex.StackTrace);
            }
        }
        #endregion

        /// <summary>
        /// Reads PubRegInfo.xml for the current version and rewrites the Publisher add-in key, a
        /// VSTA solution key and a VSTO inclusion key. With no file, it returns without writing.
        /// </summary>
        public static void WritePubRegister()
        {
            try
            {
                // AppPath must end in a backslash. Example: AppPath "D:\App\" and Version "1.2"
                // give D:\App\Application Files\dorvilioPublisher_1.2\PubRegInfo.xml.
                string fileName = FrmUpdate.AppPath + @"Application Files\dorvilioPublisher_" + FrmUpdate.Version + @"\PubRegInfo.xml";
                // With no info file, it returns without any log entry.
                if (!File.Exists(fileName))
                    return;
                // Full names are needed because the AutoUpdate namespace also has classes named
                // VSTA and VSTOSecurity for the PowerPoint file. The Publisher XML binds to the
                // AutoUpdate.dorvilioPublisher types.
                XmlSerializer xs = new XmlSerializer(typeof(AutoUpdate.dorvilioPublisher.PubRegInfo));
                System.Xml.XmlReaderSettings settings = new System.Xml.XmlReaderSettings();
                // External DTDs and entities are not resolved while reading the file.
                settings.XmlResolver = null;
                AutoUpdate.dorvilioPublisher.PubRegInfo RegInfo;
                using (FileStream stream = File.OpenRead(fileName))
                using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(stream, settings))
                    RegInfo = xs.Deserialize(reader) as AutoUpdate.dorvilioPublisher.PubRegInfo;
                AutoUpdate.dorvilioPublisher.DORVILIOPublisher dorvilioPublisher = RegInfo.dorvilioPublisher;
                AutoUpdate.dorvilioPublisher.VSTA vsta = RegInfo.vsta;
                AutoUpdate.dorvilioPublisher.VSTOSecurity vsts = RegInfo.vs;

                #region 开始重建PUB注册表
                RegistryKey regCU = Registry.CurrentUser;
                // The Addins root is made if missing, then the Subkey from the XML is made under
                // it.
                RegistryKey regSub = regCU.CreateSubKey(pubBaseRegPath);
                string strsubKey = dorvilioPublisher.Subkey;
                // CreateSubKey opens the key if it already exists, and makes each root that Office
                // has not made yet. The reopen below gives a writable handle.
                regSub.CreateSubKey(strsubKey).Close();
                regSub.Close();
                // It is reopened writable by full path for the SetValue calls.
                regSub = regCU.OpenSubKey(pubBaseRegPath + "\\" + strsubKey, true);
                regSub.SetValue("Description", dorvilioPublisher.Description);
                regSub.SetValue("FriendlyName", dorvilioPublisher.FriendlyName);
                // LoadBehavior is stored as a DWORD; the other three are REG_SZ strings.
                regSub.SetValue("LoadBehavior", dorvilioPublisher.LoadBehavior, RegistryValueKind.DWord);
                regSub.SetValue("Manifest", dorvilioPublisher.Manifest);
                regSub.Close();

                regSub = regCU.CreateSubKey(vstaBaseRegPath);
                // A new GUID per run names the VSTA solution key.
                strsubKey = Guid.NewGuid().ToString();
                regSub.CreateSubKey(strsubKey).Close();
                regSub.Close();
                regSub = regCU.OpenSubKey(vstaBaseRegPath + "\\" + strsubKey, true);
                // For example, Version "2.0" and Token "t" give the .vsto identity and the .dll
                // identity, both with Version=2.0 and PublicKeyToken=t, joined by "/". The path
                // uses the Publisher folder.
                regSub.SetValue("ApplicationID", "file:///C:/Program%20Files/dorvilio/Publisher/dorvilioPublisher.vsto#dorvilioPublisher.vsto, Version=" + vsta.Version + ", Culture=neutral, PublicKeyToken=" + vsta.Token + ", processorArchitecture=msil/dorvilioPublisher.dll, Version=" + vsta.Version + ", Culture=neutral, PublicKeyToken=" + vsta.Token + ", processorArchitecture=msil, type=win32");
                byte[] tp = { 0x71, 0xA2, 0xC5, 0x91, 0x66, 0x60, 0xD0, 0x48 };
                // The same fixed 8 bytes are written as REG_BINARY on every run.
                regSub.SetValue("LastCheckedTime", tp, RegistryValueKind.Binary);
                regSub.SetValue("ProductName", vsta.ProductName);
                // Like ApplicationID's identity, but without a version.
                regSub.SetValue("SubscriptionID", "dorvilioPublisher.vsto, Culture=neutral, PublicKeyToken=" + vsta.Token + ", processorArchitecture=msil");
                // The update settings are copied as text, as read from the XML.
                regSub.SetValue("UpdateEnabled", vsta.UpdateEnabled);
                regSub.SetValue("UpdateInterval", vsta.UpdateInterval);
                regSub.SetValue("UpdateIntervalUnits", vsta.UpdateIntervalUnits);
                regSub.SetValue("Url", vsta.Url);
                regSub.Close();

                regSub = regCU.CreateSubKey(vsiBaseRegPath);
                // The inclusion key also gets a new GUID name, so it never overwrites an existing
                // one.
                strsubKey = Guid.NewGuid().ToString();
                regSub.CreateSubKey(strsubKey).Close();
                regSub.Close();
                regSub = regCU.OpenSubKey(vsiBaseRegPath + "\\" + strsubKey, true);
                regSub.SetValue("Url", vsts.Url);
                // For example, PublicKey "M" and Exponent "E" are stored as
                // <RSAKeyValue><Modulus>M</Modulus><Exponent>E</Exponent></RSAKeyValue>.
                regSub.SetValue("PublicKey", "<RSAKeyValue><Modulus>" + vsts.PublicKey + "</Modulus><Exponent>" + vsts.Exponent + "</Exponent></RSAKeyValue>");
                #endregion
                regSub.Close();
            }
            catch (Exception ex)
            {
                // Keys written before the failure stay in the registry.
                log.Error("重写PUB注册表出错!" + ex.Message);
                log.Error(ex.StackTrace);
            }
        }
    }
}

namespace AutoUpdate.dorvilioPublisher
{
    #region 定义强制清理注册表，重构XXT_PUB所需信息的类
    /// <summary>
    /// Publisher注册表信息
    /// </summary>
    [Serializable] //将类序列化
    [XmlRoot("PUBRegInfo")] //序列化类名
    public class PubRegInfo
    {
        /// <summary>
        /// The root element must be PUBRegInfo, in that case, for Deserialize to accept the file.
        /// </summary>
        [XmlElement("DORVILIOPublisher")]
        public DORVILIOPublisher dorvilioPublisher { get; set; }
        [XmlElement("VSTA")]
        public VSTA vsta { get; set; }
        [XmlElement("VSTOSecurity")]
        public VSTOSecurity vs { get; set; }
        /// <summary>
        /// Deserialized with the rest of the file, but not written to the registry.
        /// </summary>
        [XmlElement("VSTOSMdata")]
        public VSTOSMdata vm { get; set; }
    }

    /// <summary>
    /// Publisher信息
    /// </summary>
    [XmlRoot("DORVILIOPublisher")] //序列化类名
    public class DORVILIOPublisher
    {
        /// <summary>
        /// Names the key made under the Publisher Addins root.
        /// </summary>
        [XmlElement("Subkey")]
        public string Subkey { get; set; }
        [XmlElement("Description")]
        public string Description { get; set; }
        [XmlElement("FriendlyName")]
        public string FriendlyName { get; set; }
        /// <summary>
        /// Must parse as an int, or Deserialize throws.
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
        /// Version and Token fill both identities in ApplicationID; Token also fills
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
        /// Url is written unchanged; PublicKey and Exponent go into the RSAKeyValue text.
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
        /// Element names are case-sensitive and mostly lower case here.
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
