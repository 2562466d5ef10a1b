/*
 * Persists the WSUS server settings in an XML configuration file and fills them from server-pushed
 * configuration. The single instance loads the file when first created, and every property setter
 * writes the file again. SetWSUSServerConfig walks the key-value entries under the first config
 * item, converts each value with the Get helpers and stores it through the properties. Product,
 * classification and language entries of the form "id,state" go into three serializable
 * dictionaries, which are emptied at the start of each apply.
 */
using System;
using System.Collections.Generic;
using com.branovik.agent.framework.Configuration;
using com.branovik.agent.framework.util;
using com.branovik.agent.framework.serverproxy;


namespace WSUSManager
{
    [ConfigurationFile("WSUSServerConfig.xml", "../config")]
    public class WSUSServerConfigData : ConfigurationFile
    {
        /// <summary>
        /// Private, so the static instance is the only one; field initializers such as Port = 80
        /// run before this body, so values read by Load take precedence over them.
        /// </summary>
        private WSUSServerConfigData()
        {
            Load();
        }

        public static WSUSServerConfigData Instance
        {
            get { return instance; }
        }
        
        public string SupportedProducts
        {
            get
            {               
                return supportedProducts;
            }
            set
            {
                // Each assignment writes the whole file at once, so setting several properties in
                // a row saves several times.
                supportedProducts = value;
                Save();                
            }
        }

        public string UpdateClassifications
        {
            get
            {             
                return updateClassifications;
            }
            set
            {
                updateClassifications = value;
                Save();             
            }
        }

        /// <summary>
        /// Nullable so that null can mean no value was given; the one-argument GetBoolean returns
        /// null for empty input.
        /// </summary>
        public Boolean? DownloadFromMicrosoftUpdate
        {
            get
            {
                return downloadFromMicrosoftUpdate;
            }
            set
            {
                downloadFromMicrosoftUpdate = value;
                Save();
            }
        }

        public bool DownloadExpressPackages
        {
            get
            {
                return downloadExpressPackages;
            }
            set
            {
                downloadExpressPackages = value;
                Save();
            }
        }

        public int NoOfSyncsPerDay
        {
            get
            {             
                return noOfSyncsPerDay;
            }
            set
            {
                noOfSyncsPerDay = value;
                Save();
            }
        }

        public string FirstSyncStartTime
        {
            get
            {
                return firstSyncStartTime;
            }
            set
            {
                firstSyncStartTime = value;
                Save();
            }
        }

        public string UpdateLanguages
        {
            get
            {
                return updateLanguages;
            }
            set
            {
                updateLanguages = value;
                Save();
            }
        }

        public bool DownloadApprovedOnWSUS
        {
            get
            {
                return downloadApprovedOnWSUS;
            }
            set
            {
                downloadApprovedOnWSUS = value;
                Save();
            }
        }

        public bool SyncAutomatic
        {
            get
            {             
                return syncAutomatic;
            }
            set
            {
                syncAutomatic = value;
                Save();
            }
        }

        /// <summary>
        /// Unlike the property setters, these do not save; the Save at the end of
        /// SetWSUSServerConfig persists the dictionaries.
        /// </summary>
        public void SetProductsCollection(string ProductID, string State)
        {
            ProductsCollection.Add(ProductID, State);
        }

        /// <summary>
        /// Returns the stored dictionary itself, so a caller's changes alter this instance's state.
        /// </summary>
        public Dictionary<string, string>  GetProductsCollection()
        {
            return ProductsCollection;
        }

        public void SetClassificationsCollection(string ClassificationID, string State)
        {
            ClassificationsCollection.Add(ClassificationID, State);
        }

        public Dictionary<string, string> GetClassificationsCollection()
        {
            return ClassificationsCollection;
        }

        public void SetLanguagesCollection(string LanguageID, string State)
        {
            LanguagesCollection.Add(LanguageID, State);
        }

        public Dictionary<string, string> GetLanguagesCollection()
        {
            return LanguagesCollection;
        }

        [ConfigurationItem]
        string supportedProducts;

        [ConfigurationItem]
        string updateClassifications;

        
        [ConfigurationItem]
        bool downloadExpressPackages;

        [ConfigurationItem]
        string firstSyncStartTime;

        

        [ConfigurationItem]
        string updateLanguages;

        [ConfigurationItem]
        bool downloadApprovedOnWSUS;

        [ConfigurationItem]
        bool syncAutomatic;

        [ConfigurationItem]
        Nullable<Boolean> downloadFromMicrosoftUpdate = null;

       
        /// <summary>
        /// Each entry's key1 is lower-cased before matching, so these keys must stay all lower
        /// case.
        /// </summary>
        const string SupportedProductsKey = "supportedproducts";
        const string UpdateClassificationskey = "updateclassifications";

        const string DownloadApprovedOnWSUSKey = "downloadapprovedonwsus";
        const string DownloadExpressPackagesKey = "downloadexpresspackages";
        const string UpdateLanguagesKey = "updatelanguages";
        const string FirstSyncStartTimeKey = "firstsyncstarttime";
        const string NoOfSyncsPerDayKey = "noofsynsperday";
        const string PortKey = "port";
        const string urlKey = "url";
        const string EnabledKey = "enabled";
        const string DownloadFromMicrosoftUpdateKey = "downloadfrommicrosoftupdate";

        [ConfigurationItem]
        public Boolean Enabled;

        [ConfigurationItem]
        int noOfSyncsPerDay = 1;

        /// <summary>
        /// Defaults apply when neither the file nor pushed configuration supplies a value: the
        /// local machine on port 80.
        /// </summary>
        [ConfigurationItem]
        public string IP = "127.0.0.1";

        [ConfigurationItem]
        public Int32 Port = 80;

        /// <summary>
        /// Each dictionary maps an item id to its state text, taken from "id,state" pairs.
        /// </summary>
        [ConfigurationItem]
        DictionarySerializable<string, string> ProductsCollection = new DictionarySerializable<string, string>();

        [ConfigurationItem]
        DictionarySerializable<string, string> ClassificationsCollection = new DictionarySerializable<string, string>();

        [ConfigurationItem]
        DictionarySerializable<string, string> LanguagesCollection = new DictionarySerializable<string, string>();


        #region Apply
        
        /// <summary>
        /// Only configAry[0] is read; its complexValues hold one entry per setting. A null or empty
        /// list returns before anything is cleared, so the stored settings stay as they are.
        /// </summary>
        public void SetWSUSServerConfig(com.branovik.agent.framework.serverproxy.T_Config[] configAry)
        {
            com.branovik.agent.framework.serverproxy.T_Config[] Configs = configAry[0].complexValues;

            if (Configs == null || Configs.Length == 0)
                return;

            // Cleared before the loop so the dictionaries hold only pairs from this call; a key
            // absent from this call leaves its dictionary empty.
            LanguagesCollection.Clear();
            ProductsCollection.Clear();
            ClassificationsCollection.Clear();

            for (int i = 0; i < Configs.Length; i++)
            {
                switch (Configs[i].key1.ToLower())
                {
                                                               
                    case SupportedProductsKey:
                        // The pairs land in ProductsCollection as a side effect; the key name
                        // argument selects the dictionary.
                        SupportedProducts = GenerateCommaSeparated(Configs[i], "ProductID");
                        break;

                    case UpdateClassificationskey:
                        UpdateClassifications = GenerateCommaSeparated(Configs[i], "ClassificationGUID");
                        break;

                    case DownloadApprovedOnWSUSKey:
                        // Any value other than "true" in some letter case, including an empty one,
                        // yields false.
                        DownloadApprovedOnWSUS = GetBoolean(Configs[i].values[0], false);
                        break;

                    case DownloadExpressPackagesKey:
                        DownloadExpressPackages = GetBoolean(Configs[i].values[0], false);
                        break;

                    case UpdateLanguagesKey:
                         UpdateLanguages = GenerateCommaSeparated(Configs[i], "LanguageISO");
                         break;
                    case FirstSyncStartTimeKey:
                        FirstSyncStartTime = Configs[i].values[0];
                        // A non-empty start time turns automatic synchronization on, and an empty
                        // one turns it off.
                        if (!String.IsNullOrEmpty(Configs[i].values[0]))
                        {
                            SyncAutomatic = true;
                        }
                        else
                        {
                            SyncAutomatic = false;
                        }
                        break;

                    case NoOfSyncsPerDayKey:
                        // An empty or non-numeric value gives 1, not the previous count: "4" gives
                        // 4, "four" gives 1.
                        NoOfSyncsPerDay = GetNumeric(Configs[i].values[0], 1);
                        break;

                    case PortKey:
                        // Unlike the sync count, a bad value keeps the current Port: "abc" leaves
                        // it unchanged.
                        Port = GetNumeric(Configs[i].values[0], Port);
                        break;

                    case urlKey:
                        IP = GetIPFromURL(Configs[i].values[0], IP);
                        break;

                    case EnabledKey:
                        // An empty value keeps the current Enabled. The commands manager is
                        // started or stopped at once, before any later entries and the final save.
                        Enabled = GetBoolean(Configs[i].values[0], Enabled);
                        if (Enabled)
                        {
                            WsusCommandsManager.Instance.Start();
                        }
                        else
                        {
                            WsusCommandsManager.Instance.Stop();
                        }
                        break;

                    case DownloadFromMicrosoftUpdateKey:
                        DownloadFromMicrosoftUpdate =  GetBoolean(Configs[i].values[0]);
                        break;
                }
            }

            // This covers Enabled, Port and IP, which are plain fields without saving setters, and
            // the three dictionaries.
            Save();
        }

        private String GetIPFromURL(String URL, String CurrentValue)
        {
            String newURL = CurrentValue;

            if (!String.IsNullOrEmpty(URL))
            {
                try
                {

                    URL = URL.Trim().ToLower().Replace("http://", "").Replace("https://", "");
                    if (URL.Contains(":")) URL = URL.Substring(0, URL.IndexOf(":"));
                    if (URL.Contains("/")) URL = URL.Substring(0, URL.IndexOf("/"));

                    newURL = URL;
                }
                catch (Exception)
                {
                }
            }

            return newURL;
        }

        /// <summary>
        /// Null, empty or unparsable text returns currentvalue; int.TryParse also rejects values
        /// outside the int range, such as "99999999999".
        /// </summary>
        private int GetNumeric(String value, int currentvalue)
        {
            if (!String.IsNullOrEmpty(value))
            {
                int retVal = 0;
                if (int.TryParse(value, out retVal))
                    return retVal;
                else
                    return currentvalue;
            }
            else
                return currentvalue;
        }

        /// <summary>
        /// Only an empty value keeps currentvalue; "true" in any case gives true, and anything
        /// else, such as "1" or "yes", gives false.
        /// </summary>
        private Boolean GetBoolean(String value, Boolean currentvalue)
        {
            if (!String.IsNullOrEmpty(value))
            {
                if (value.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                    currentvalue= true;
                else
                    currentvalue = false;
            }

            return currentvalue;
        }

        /// <summary>
        /// Same test, but empty or null input gives null instead of a fallback.
        /// </summary>
        private Nullable<Boolean> GetBoolean(String value)
        {
            Nullable<Boolean> returnValue = null;

            if (!String.IsNullOrEmpty(value))
            {
                if (value.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                    returnValue = true;
                else
                    returnValue = false;
            }

            return returnValue;
        }

        /// <summary>
        /// Each value is split on commas, and only values with exactly two parts, such as
        /// "abc,Approved", become a key and state in the dictionary chosen by keyname. Values like
        /// "a,b,c", values with no comma, empty values and unknown key names add nothing.
        /// </summary>
        private string GenerateCommaSeparated(com.branovik.agent.framework.serverproxy.T_Config configAry, String keyname)
        {
            String[] sConfigs = configAry.values;

            if (sConfigs == null || sConfigs.Length == 0)
                return null;

            List<String> itemList = new List<string>();

            for (int i = 0; i < sConfigs.Length; i++)
            {
                // The list is reused for each value, so clearing it keeps parts of the previous
                // value out of the count.
                itemList.Clear();

                if (!String.IsNullOrEmpty(sConfigs[i]))
                {
                    itemList.AddRange(sConfigs[i].Split(','));

                    if (itemList.Count ==2)
                    {
                        switch (keyname)
                        {
                            case "ProductID":
                                SetProductsCollection(itemList[0], itemList[1]);
                                break;
                            case "ClassificationGUID":
                                SetClassificationsCollection(itemList[0], itemList[1]);
                                break;
                            case "LanguageISO":
                                SetLanguagesCollection(itemList[0], itemList[1]);
                                break;
                        }
                    }
                }
            }

            return null;
        }

        #endregion

        private static readonly WSUSServerConfigData instance = new WSUSServerConfigData();
    }
}
