/*
 * Applies a stored desired configuration to a WSUS server through the administration API. It
 * covers patch storage, targeting mode, products, languages, classifications and the
 * synchronization schedule. One shared instance exists; ApplyServerConfig uses a flag to skip
 * calls that arrive while an apply is running, and hands off to SetServerConfig. SetServerConfig
 * connects, runs each step with its own error handling, and saves the configuration and
 * subscription only if the server reports itself idle. Products, languages and classifications are
 * read as maps from an ID to "on", "off" or "indeterminate", and a key of "all" selects
 * everything.
 */
using System;

using com.branovik.agent.framework;

using Microsoft.UpdateServices.Administration;

namespace WSUSManager
{
	public class WSUSServerConfigApply
	{
		#region static fields
        
		/// <summary>
		/// Created eagerly, with a private constructor, so every caller shares the single
		/// in-progress flag below.
		/// </summary>
		private static readonly WSUSServerConfigApply instance = new WSUSServerConfigApply();
        
        /// <summary>
        /// State values expected in the desired-state maps. A value other than these three matches
        /// no switch case and is ignored.
        /// </summary>
        private const string Indeterminate_ = "indeterminate";
        private const string On_ = "on";
        private const string Off_ = "off";

		#endregion

		#region fileds
        /// <summary>
        /// Set at the start of SetServerConfig and cleared by ApplyServerConfig once it returns. A
        /// call arriving in between is skipped.
        /// </summary>
        private bool SetConfigInprogress = false;
        private AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(WSUSServerConfigApply)));

		#endregion

		#region constructor
		private WSUSServerConfigApply() { }
		#endregion

		#region public methods
		
        /// <summary>
        /// The one shared instance. Its in-progress flag applies across all callers.
        /// </summary>
        public static WSUSServerConfigApply Instance
		{
			get { return instance; }
		}

		/// <summary>
		/// Returns "Success" or the failure text from the last step that failed in SetServerConfig.
		/// </summary>
		public string ApplyServerConfig()
		{
            string retMessage = "Success";
			// A skipped call still returns "Success", so the caller cannot tell it apart from a
			// completed apply.
			if (SetConfigInprogress)
            {
                if (this.Logger.IsDebugEnabled)
                    this.Logger.DebugFormat("ApplyServerConfig : another server config apply is in-progress");
            }
            else
			{
                retMessage = SetServerConfig();
                // SetServerConfig catches exceptions raised inside its try block, so this reset
                // runs after each attempt that returns.
                this.SetConfigInprogress = false;
			}
            
            if (this.Logger.IsDebugEnabled)
                this.Logger.DebugFormat("ApplyServerConfig : Return message: {0}", retMessage);

            return retMessage;
		}
		#endregion
        
        #region private methods
        /// <summary>
        /// Runs the steps in a fixed order: storage, targeting, products, languages,
        /// classifications, then sync. After all of them it checks the server state and saves.
        /// </summary>
        private string SetServerConfig()
        {
            // Later steps overwrite this message only with a failure, so the last failure set is
            // returned and a later "Success" does not hide an earlier failure.
            string retmesq = "Success";
            this.SetConfigInprogress = true;

            try
            {
                // Connects using the stored address and port. In the WSUS API, the false argument
                // means no secure connection.
                IUpdateServer server = AdminProxy.GetUpdateServer(WSUSServerConfigData.Instance.IP, false, WSUSServerConfigData.Instance.Port);
                IUpdateServerConfiguration configuration = null;
                ISubscription Subscription = null;

                // Every later step edits these two objects, and the Save calls at the end commit
                // those edits.
                configuration = server.GetConfiguration();
                Subscription = server.GetSubscription();

                //Update patch storage config
                try
                {
                    // A null value means no storage preference was given, so the whole storage
                    // block is skipped and the server keeps its current storage settings.
                    if (WSUSServerConfigData.Instance.DownloadFromMicrosoftUpdate != null)
                    {
                        //Step-1: Check for Overwrite or Inheritance condition
                        if (WSUSServerConfigData.Instance.DownloadFromMicrosoftUpdate == false)
                        {
                            //Overwrite WSUS Super-Config: Revert to download from WSUS and Advance settings

                            //Change#2: "Host Binaries On Microsoft Update" set to disable
                            if (configuration.HostBinariesOnMicrosoftUpdate == true)
                                configuration.HostBinariesOnMicrosoftUpdate = false;

                            //Change#3: "Get content from Microsoft Update" enable
                            if (configuration.GetContentFromMU == false)
                                configuration.GetContentFromMU = true;

                            //Change#4: Local express package storage
                            if (configuration.DownloadExpressPackages != WSUSServerConfigData.Instance.DownloadExpressPackages)
                                configuration.DownloadExpressPackages = WSUSServerConfigData.Instance.DownloadExpressPackages;

                            //Change#5: "Download update files to this server only..
                            if (configuration.DownloadUpdateBinariesAsNeeded != WSUSServerConfigData.Instance.DownloadApprovedOnWSUS)
                                configuration.DownloadUpdateBinariesAsNeeded = WSUSServerConfigData.Instance.DownloadApprovedOnWSUS;
                        }
                        else
                            if (configuration.HostBinariesOnMicrosoftUpdate == false)
                                configuration.HostBinariesOnMicrosoftUpdate = true;
                    }
                    else
                    {
                        if (this.Logger.IsDebugEnabled)
                            this.Logger.Debug("SetServerConfig : Skip download Storage settings.");
                    }

                }
                catch (Exception ex)
                {
                    if (this.Logger.IsErrorEnabled)
                        this.Logger.ErrorFormat("SetServerConfig : Download Storage settings failed : {0}", ex);

                    // A storage failure is recorded, but the remaining steps still run.
                    retmesq = "Patch storage location config failed";
                }

                //Update Targeting Mode
                try
                {
                    // Server-side targeting is forced on every run, regardless of any stored
                    // setting.
                    if (configuration.TargetingMode != Microsoft.UpdateServices.Administration.TargetingMode.Server)
                    {
                        configuration.TargetingMode = Microsoft.UpdateServices.Administration.TargetingMode.Server;

                        if (this.Logger.IsDebugEnabled)
                            this.Logger.Debug("SetServerConfig : Clientside targeting disabled. Make sure the AD is not set to use Clientside Targeting.");
                    }

                }
                catch (Exception ex)
                {
                    if (this.Logger.IsErrorEnabled)
                        this.Logger.ErrorFormat("SetServerConfig : Diabling Clientside targeting failed : {0}", ex);

                    retmesq = "Disable Clientside targeting failed";
                }



                //Update Product Category
                string stepmesq = this.SetProductCategory(server, Subscription);
                // Example: if products fail and languages succeed, the message stays "Products
                // config failed". If classifications then fail, it becomes "UpdateClassification
                // config failed".
                if (stepmesq != "Success") retmesq = stepmesq;

                //Update Languages
                stepmesq = this.SetLanguages(server, configuration);
                if (stepmesq != "Success") retmesq = stepmesq;


                //Update Classifications
                stepmesq = this.SetUpdateClassification(server, Subscription);
                if (stepmesq != "Success") retmesq = stepmesq;

                //Update Sync config
                try
                {
                    Subscription.SynchronizeAutomatically = WSUSServerConfigData.Instance.SyncAutomatic;
                    // Time of day and syncs per day are written only while automatic sync is on.
                    // Turning it off leaves the previous schedule values in place.
                    if (Subscription.SynchronizeAutomatically)
                    {
                        // The stored time is taken as a local time today, converted to UTC and
                        // reduced to its time of day. Example: "02:30:00" on a host at UTC+2 gives
                        // 00:30 UTC.
                        Subscription.SynchronizeAutomaticallyTimeOfDay = this.GetDateTimeFromTimeString(WSUSServerConfigData.Instance.FirstSyncStartTime).ToUniversalTime().TimeOfDay;

                        Subscription.NumberOfSynchronizationsPerDay = WSUSServerConfigData.Instance.NoOfSyncsPerDay;
                    }
                }
                catch (Exception ex)
                {
                    if (this.Logger.IsErrorEnabled)
                        this.Logger.ErrorFormat("SetServerConfig : Sync settings failed : {0}", ex);

                    retmesq = "Synchronization config failed";
                }

                // If the server is not idle, neither object is saved and the caller gets "Server
                // Busy". No retry follows.
                UpdateServerConfigurationState State = configuration.GetUpdateServerConfigurationState();

                if (State == UpdateServerConfigurationState.Idle)
                {
                    // The configuration is saved before the subscription. If the first save
                    // throws, the second is not attempted and the outer handler returns "Failed".
                    configuration.Save();
                    Subscription.Save();
                }
                else
                {
                    retmesq = "Server Busy";
                }

            }
            catch (Exception excep)
            {
                if (this.Logger.IsErrorEnabled)
                    this.Logger.ErrorFormat("SetServerConfig : Exception: {0}", excep);

                // A failure outside the per-step handlers, such as connecting, reading the
                // configuration or saving, replaces the message with the generic "Failed".
                retmesq = "Failed";
            }

            if (this.Logger.IsDebugEnabled)
                this.Logger.DebugFormat("SetServerConfig : Return message: {0}", retmesq);

            return retmesq;
        }

        /// <summary>
        /// Brings the subscription's product categories in line with the desired map. The current
        /// category IDs are turned into strings so map keys can be matched against them. "on" adds
        /// a missing category, "off" removes a present one, and "indeterminate" leaves it. All
        /// edits are written back in a single SetUpdateCategories call, and only if something
        /// changed.
        /// </summary>
        private string SetProductCategory(IUpdateServer server, ISubscription subscription)
        {
            UpdateCategoryCollection upcatg = null;
            bool isChanged = false;
            string retMessage = "Success";

            if (this.Logger.IsDebugEnabled)
                this.Logger.DebugFormat("SetProductCategory Apply : started");

            try
            {
                System.Collections.Generic.Dictionary<string, string> UserDesiredProdCategory = WSUSServerConfigData.Instance.GetProductsCollection();
                // With an empty map nothing is compared, isChanged stays false and nothing is
                // written.
                if (UserDesiredProdCategory.Count > 0)
                {
                    //Get the current products from the wsus
                    upcatg = subscription.GetUpdateCategories();

                    //form a String collection with the current product list
                    System.Collections.Generic.List<string> WSUSProdCategoryStringCollection = new System.Collections.Generic.List<string>();
                    foreach (IUpdateCategory item in upcatg)
                    {
                        // Guid.ToString gives lowercase, hyphenated text. Map keys must use that
                        // exact form to match, because Contains compares case-sensitively.
                        WSUSProdCategoryStringCollection.Add(item.Id.ToString());
                    }

                    //apply the new setting
                    string ProductCategoryGUID = null;
                    foreach (System.Collections.Generic.KeyValuePair<string,string> kvp in UserDesiredProdCategory ) 
                    {
                        ProductCategoryGUID = kvp.Key;
                        if (ProductCategoryGUID.Equals("all", StringComparison.CurrentCultureIgnoreCase))
                        {
                            // Equal counts are taken to mean all categories are already selected;
                            // the sets themselves are not compared. In that case the "all" key is
                            // skipped and later keys still apply.
                            if (upcatg.Count != server.GetUpdateCategories().Count)
                            {
                                subscription.SetUpdateCategories(server.GetUpdateCategories());
                                
                                if (this.Logger.IsDebugEnabled)
                                    this.Logger.Debug("SetProductCategory Apply : 'All Products' Completed with update");

                                // Returns before the write-back below. Edits from earlier keys are
                                // superseded by the full list, and keys after "all" are never
                                // read.
                                return retMessage;
                            }
                            else
                                continue;
                        }

                        switch (kvp.Value)
                        {
                            case Indeterminate_:
                                //Skip this product
                                break;

                            case Off_:
                                if (WSUSProdCategoryStringCollection.Contains(ProductCategoryGUID) == true)
                                {
                                    // new Guid throws on a malformed key. The outer handler then
                                    // reports "Products config failed", and no product change from
                                    // this run is written.
                                    IUpdateCategory upcat = server.GetUpdateCategory(new Guid(ProductCategoryGUID));
                                    upcatg.Remove(upcat);//remove the product category                             
                                    isChanged = true;
                                }
                                break;


                            case On_:
                                if (WSUSProdCategoryStringCollection.Contains(ProductCategoryGUID) == false)
                                {
                                    IUpdateCategory upcat = server.GetUpdateCategory(new Guid(ProductCategoryGUID));
                                    upcatg.Add(upcat);//add the product category
                                    isChanged = true;
                                }
                                break;
                        }

                    }
                }
                 
                // The write-back has its own handler, so a rejected set is logged separately from
                // a failure while building the list, although both return the same message.
                try
                {
                    if (isChanged == true)
                    {
                        subscription.SetUpdateCategories(upcatg);
                        if (this.Logger.IsDebugEnabled)
                            this.Logger.Debug("SetProductCategory Apply : Completed with update");
                    }
                    else
                        if (this.Logger.IsDebugEnabled)
                            this.Logger.Debug("SetProductCategory Apply : Completed without update");
           
                }
                catch (Exception ex)
                {
                    if (this.Logger.IsErrorEnabled)
                        this.Logger.ErrorFormat("SetProductCategory Apply : Products settings failed : {0}", ex);

                    retMessage = "Products config failed";
                }

            }
            catch (Exception exi)//No Product to Add
            {
                if (this.Logger.IsErrorEnabled)
                    this.Logger.ErrorFormat("SetProductCategory Apply : Products list generation failed : {0}", exi);

                retMessage = "Products config failed";
            }
            return retMessage;

        }

        /// <summary>
        /// Enabled languages are matched by the language code strings the server returns, not by
        /// GUIDs. An "all" key enables all languages and returns at once, whether or not that was
        /// already set, so keys after it are ignored. Otherwise "on" and "off" adjust the enabled
        /// list, and "indeterminate" only counts codes that are already enabled.
        /// </summary>
        private string SetLanguages(IUpdateServer server , IUpdateServerConfiguration configuration)
        {
            System.Collections.Specialized.StringCollection Wsuslanguages = null;
            bool isChanged = false;
            string retMessage = "Success";
            int OFFCount = 0;

            if (this.Logger.IsDebugEnabled)
                this.Logger.DebugFormat("SetLanguages Apply : started");

            try
            {
                // The enabled list is read before the map, so a failure here and a failure
                // building the map both land in the outer handler.
                Wsuslanguages = configuration.GetEnabledUpdateLanguages();
                System.Collections.Generic.Dictionary<string,string> UserDesiredLanguages = WSUSServerConfigData.Instance.GetLanguagesCollection();

                if (UserDesiredLanguages.Count > 0)
                {
                    string languageID = null;
                    foreach (System.Collections.Generic.KeyValuePair<string,string> kvp in UserDesiredLanguages )
                    {

                        languageID = kvp.Key;
                        if (languageID.Equals("all", StringComparison.CurrentCultureIgnoreCase))
                        {
                            if (configuration.AllUpdateLanguagesEnabled == false)
                            {
                                configuration.AllUpdateLanguagesEnabled = true;
                                
                                if (this.Logger.IsDebugEnabled)
                                    this.Logger.Debug("SetLanguages Apply : 'All Languages' Completed with update");

                                return retMessage;
                            }
                            else
                            {
                                if (this.Logger.IsDebugEnabled)
                                    this.Logger.Debug("SetLanguages Apply : 'All Languages' is set already. No update required");

                                return retMessage;
                            }
                        }


                        switch (kvp.Value)
                        {
                            case Indeterminate_:
                                if (Wsuslanguages.Contains(languageID) == true)
                                {
                                    // A nonzero count here blocks the English fallback further
                                    // down.
                                    OFFCount++;//Count OFF config - special condition for Default Language Bug.
                                }
                                break;

                            case Off_:
                                if (Wsuslanguages.Contains(languageID) == true)
                                {
                                    Wsuslanguages.Remove(languageID);//remove the Language                                
                                    isChanged = true;
                                }
                                break;

                            case On_:
                                if (Wsuslanguages.Contains(languageID) == false)
                                {
                                    Wsuslanguages.Add(languageID);//add the new Language    
                                    isChanged = true;
                                }
                                break;
                        }

                    }
                }

                try
                {
                    if (isChanged == true)
                    {
                        // All-languages is switched off before the explicit list is set, so the
                        // list decides which languages are enabled.
                        configuration.AllUpdateLanguagesEnabled = false;
                        configuration.SetEnabledUpdateLanguages(Wsuslanguages);
                        if (this.Logger.IsDebugEnabled)
                            this.Logger.Debug("SetLanguages Apply : Completed with update");

                    }
                    else if ((isChanged == false) && (OFFCount < 1) && (Wsuslanguages.Count == 0))    //Special Condition no language is enabled at all - Default language bug
                    {
                        configuration.AllUpdateLanguagesEnabled = false;
                        Wsuslanguages.Add("en");
                        configuration.SetEnabledUpdateLanguages(Wsuslanguages);
                        if (this.Logger.IsDebugEnabled)
                            this.Logger.Debug("SetLanguages Apply : No languages selected by the user - Default language is set to 'EN'. Completed with update");

                    }
                    else
                        if (this.Logger.IsDebugEnabled)
                            this.Logger.Debug("SetLanguages Apply : Completed without update");
            
                }
                catch (Exception ex)
                {
                    if (this.Logger.IsErrorEnabled)
                        this.Logger.ErrorFormat("SetLanguages Apply : Language settings failed : {0}", ex);

                    retMessage = "Language config failed";
                }

            }
            catch (Exception exi)//No Language to Add
            {
                if (this.Logger.IsErrorEnabled)
                    this.Logger.ErrorFormat("SetLanguages Apply : Language list generation failed : {0}", exi);

                retMessage = "Language config failed";
            }
            return retMessage;
        }

        /// <summary>
        /// Does the same for update classifications as SetProductCategory does for products, with
        /// the same key format, the same count-based "all" check and the same single write-back.
        /// Unlike products, the current classifications are read even when the map is empty.
        /// </summary>
        private string SetUpdateClassification(IUpdateServer server, ISubscription subscription)
        {
            UpdateClassificationCollection upcatg = null;
            bool isChanged = false;
            string retMessage = "Success";

            if (this.Logger.IsDebugEnabled)
                this.Logger.DebugFormat("SetUpdateClassification Apply : started");

            try
            {
                upcatg = subscription.GetUpdateClassifications();
                System.Collections.Generic.Dictionary<string, string> UserDesiredUpdateClassification = WSUSServerConfigData.Instance.GetClassificationsCollection();

                if (UserDesiredUpdateClassification.Count > 0)
                {
                    System.Collections.Generic.List<string> WSUSClassificationStringCollection = new System.Collections.Generic.List<string>();
                    foreach (IUpdateClassification item in upcatg)
                    {
                        WSUSClassificationStringCollection.Add(item.Id.ToString());
                    }

                    string UpdateClassificationGUID = null;
                    foreach (System.Collections.Generic.KeyValuePair<string,string> kvp in UserDesiredUpdateClassification)
                    {
                        UpdateClassificationGUID = kvp.Key;

                        if (UpdateClassificationGUID.Equals("all", StringComparison.CurrentCultureIgnoreCase))
                        {
                            // As with products, equal counts are taken to mean every
                            // classification is already selected.
                            if (WSUSClassificationStringCollection.Count != server.GetUpdateClassifications().Count)
                            {
                                subscription.SetUpdateClassifications(server.GetUpdateClassifications());
                                if (this.Logger.IsDebugEnabled)
                                    this.Logger.Debug("SetUpdateClassification Apply : 'All Classification' Completed with update");

                                return retMessage;
                            }
                            else
                                continue;


                        }

                        switch (kvp.Value)
                        {
                            case Indeterminate_:
                                //skip this classification
                                break;

                            case Off_:
                                if (WSUSClassificationStringCollection.Contains(UpdateClassificationGUID) == true)
                                {
                                    // new Guid throws on a malformed key. The outer handler then
                                    // reports the failure, and no classification change is
                                    // written.
                                    IUpdateClassification impcat = server.GetUpdateClassification(new Guid(UpdateClassificationGUID));
                                    upcatg.Remove(impcat);//remove the UpdateClassification
                                    isChanged = true;
                                }
                                break;


                            case On_:
                                if (WSUSClassificationStringCollection.Contains(UpdateClassificationGUID) == false)
                                {
                                    IUpdateClassification impcat = server.GetUpdateClassification(new Guid(UpdateClassificationGUID));
                                    upcatg.Add(impcat);//add the new UpdateClassification
                                    isChanged = true;
                                }
                                break;
                        }
                    }
                }

                try
                {
                    if (isChanged == true)
                    {
                        subscription.SetUpdateClassifications(upcatg);
                        if (this.Logger.IsDebugEnabled)
                            this.Logger.Debug("SetUpdateClassification Apply : Completed with update");

                    }
                    else
                        if (this.Logger.IsDebugEnabled)
                            this.Logger.Debug("SetUpdateClassification Apply : Completed without update");
            
                }
                catch (Exception ex)
                {
                    if (this.Logger.IsErrorEnabled)
                        this.Logger.ErrorFormat("SetUpdateClassification Apply : UpdateClassification settings failed : {0}", ex);

                    retMessage = "UpdateClassification config failed";
                }



            }
            catch(Exception exi)//No  UpdateClassification to Add
            {
                if (this.Logger.IsErrorEnabled)
                    this.Logger.ErrorFormat("SetUpdateClassification Apply : UpdateClassification list generation failed : {0}",exi);

                retMessage = "UpdateClassification config failed";
            }
            return retMessage;

        }

        /// <summary>
        /// Turns an "H:M:S" string into today's date at that local time. An empty string, a string
        /// that does not have exactly three colon-separated parts, or a part that fails to parse
        /// leaves midnight today. Example: "14:05:00" gives today at 14:05:00, "14:05" gives today
        /// at 00:00, and "25:00:00" rolls over to 01:00 tomorrow.
        /// </summary>
        private DateTime GetDateTimeFromTimeString(string HR24Time)
        {
            DateTime LocalDT = DateTime.Today;
            try
            {
                if (!String.IsNullOrEmpty(HR24Time))
                {
                    string[] TimeinStrings = HR24Time.Split(':');
                    if (TimeinStrings.Length == 3)
                    {
                        LocalDT += new System.TimeSpan(int.Parse(TimeinStrings[0]), int.Parse(TimeinStrings[1]), int.Parse(TimeinStrings[2]));
                    }
                }
            }
            catch (Exception exi)
            {
                if (this.Logger.IsErrorEnabled)
                    this.Logger.ErrorFormat("SetServerConfig : Error while converting Sync time. Set the time to current time. Exception: {0}", exi);
            }


            return LocalDT;
        }

        #endregion
	}
}
