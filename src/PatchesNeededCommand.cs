/*
 * Builds, for each update that computers on the WSUS server still need, the list of computer IDs
 * needing it, and submits that mapping to the server as one CIM table. CanRun holds the run back
 * until the group-configuration command has run and its last run succeeded. DoAssetDiscovery walks
 * all computers, groups their needed updates by update ID, turns the groups into rows through
 * Build_CimTable and submits them. OnExecutionEnd then sets the next run time and resubmits the
 * same command, sooner after a failure than after a success.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using com.branovik.agent.framework;
using com.branovik.agent.framework.serverproxy;
using com.branovik.agent.framework.AssetDiscovery;

using Microsoft.UpdateServices.Administration;
using System.Collections.Specialized;

namespace WSUSManager
{
	internal class PatchesNeededCommand : WsusAssetDiscoCommand
	{
		/// <summary>
		/// Table and column names for the submitted data. The patch GUID is the only key column, so
		/// each update appears in exactly one row.
		/// </summary>
		private static class WSUSPatchesNeeded
		{
			public const string TABLE_NAME      = "wsus_server_patch_devicesneeding";  

			public const string FIELD_GUID       = "PatchGUID";
			public const string DEVICES	       = "DeviceGUIDs";

			public static readonly string[] WSUS_PATCHES_NEEDED_KEYS = { FIELD_GUID };
			public static readonly string[] WSUS_PATCHES_NEEDED_FIELDS = { FIELD_GUID, DEVICES };

			
		}


		public PatchesNeededCommand() : base(AssetDiscoFactory.AssetCollectorType.DetectWSUSPatchesNeeded, "PatchesNeeded", 3600000)
		{
		}

		#region overwritten methods

		public override bool CanRun()
		{
			if (!base.CanRun())
			{
				return false;
			}

			GroupConfigCommand gc = WsusCommandsManager.Instance.GetCommandOfType<GroupConfigCommand>();
			if (gc != null)
			{
				// A group-config command that has never run, or whose last run failed, blocks this
				// one. When no such command is registered, the check is skipped and the run goes
				// ahead.
				if (gc.NrRuns == 0 || (gc.NrRuns > 0 && !gc.SuccessLastRun))
				{
					return false;
				}
			}
			
			return true;
		}

	
		protected override bool DoAssetDiscovery(out T_CimData[] cimData, out string errorMessage)
		{
			errorMessage = "Success";

			Dictionary<Guid, StringCollection> PatchesToDevices = new Dictionary<Guid,StringCollection>();

			//1. Get All the Patches Needed from All Devices 
			WsusCommandsManager.Logger.InfoFormat("Patches Needed discovery started.");

			int Ndevices = 0;
			bool retVal = true;


			foreach (WsusComputer device in WsusTree.Instance.GetComputers())
			{
				UpdateInstallationInfoCollection  neededUpdatesCollection = null;
				Ndevices ++;
				try
				{
					// If this call throws, the failure is logged and the collection stays null.
					// That computer is then skipped instead of ending the whole discovery.
					neededUpdatesCollection = device.IComputerTarget.GetUpdateInstallationInfoPerUpdate();

				}
				catch 
				{
					WsusCommandsManager.Logger.Warn("Not able to get  Needed patches for computer : " + device.Name);
				}
				
				if (neededUpdatesCollection == null)
				{
					WsusCommandsManager.Logger.InfoFormat("Patches Needed: computer ={0} Needed patches Collection is empty ", device.Name);
					continue;
				}
				foreach (IUpdateInstallationInfo pl in neededUpdatesCollection)
				{					
					// Only these four states count as needed. Other states, such as Installed or
					// NotApplicable, are left out.
					if  ( (UpdateInstallationState.Downloaded  == pl.UpdateInstallationState)  ||
                        (UpdateInstallationState.InstalledPendingReboot == pl.UpdateInstallationState) ||
						(UpdateInstallationState.NotInstalled == pl.UpdateInstallationState)        ||
						(UpdateInstallationState.Failed == pl.UpdateInstallationState ) 
						)
					{
						//for every needed patch create an entry, if it doesn't exist. 
						if (! PatchesToDevices.ContainsKey(pl.UpdateId)) 
						{						
							// Example: two computers both needing update U produce one entry for U
							// that holds both computer IDs.
							PatchesToDevices.Add(pl.UpdateId,new StringCollection());						
						}

						//add the device to the list
						PatchesToDevices[pl.UpdateId].Add(device.IComputerTarget.Id);
					}

		          
				}
			}
			WsusCommandsManager.Logger.InfoFormat("Patches Needed: total computers ={0}",Ndevices);
			WsusCommandsManager.Logger.InfoFormat("Patches Needed: Needed patches identified = {0}",PatchesToDevices.Count  );

			//2. generate WMI collection in CimData format 
			List<T_CimData> cimDataList = new List<T_CimData>();
			// When no computer needed anything, the dictionary is empty and Build_CimTable yields
			// no rows.
			CimHelper.AddCimDataTable(cimDataList, WSUSPatchesNeeded.TABLE_NAME, WSUSPatchesNeeded.WSUS_PATCHES_NEEDED_FIELDS, WSUSPatchesNeeded.WSUS_PATCHES_NEEDED_KEYS, Build_CimTable(PatchesToDevices));
			cimData = cimDataList.ToArray();

			//Patches Needed, submit to the server
			if (! this.SubmitAssetData( cimData, "SubmitWSUSNeededPatchList"))
			{
				// When submission fails, the out data is cleared, so the caller gets a false
				// result together with no data.
				cimData = null;
				retVal = false;
				errorMessage = "SubmitWSUSNeededPatchList Failed";
			}
			
			return retVal;
		}		

		private IEnumerable<Dictionary<string, string>> Build_CimTable(Dictionary<Guid, StringCollection> PatchesToDevices)
		{
			// One dictionary is reused and overwritten for every yielded row. Each row must
			// therefore be consumed before the iterator moves on. Storing the yielded references
			// would leave every stored row showing the last update.
			Dictionary<string, string> Patch = new Dictionary<string, string>();
			foreach (Guid PatchID in PatchesToDevices.Keys)
			{
				Patch[WSUSPatchesNeeded.FIELD_GUID]   = PatchID.ToString();				
				Patch[WSUSPatchesNeeded.DEVICES]			= MakeString(PatchesToDevices[PatchID]);

				yield return Patch;
			}	
		}


		/// <summary>
		/// Orders only against other needed-patches commands, and any other command type compares
		/// as equal. A newer instance sorts before an older one. Equal creation times return 1.
		/// </summary>
		public override int CompareTo(WsusCommand cmd)
		{
			if (!(cmd is PatchesNeededCommand))
			{
				return 0;
			}
			
			if (this.CreationTime > cmd.CreationTime)
			{
                return -1;
			}

			return 1;
		}
		
		#endregion

		#region Protected methods
		protected override void OnExecutionEnd()
		{
			if (!m_Success)
			{
				// After a failure, the next attempt is two minutes away. After a success, it is 22
				// hours away.
				m_TimeToExecute = DateTime.Now.AddMinutes(2);
				WsusCommandsManager.Logger.WarnFormat("WSUS Needed Patch Discovery failed, it will be resume by {0}", m_TimeToExecute.ToString());
			}
			else
			{
				m_TimeToExecute = DateTime.Now.AddHours(22);
				WsusCommandsManager.Logger.DebugFormat("WSUS Needed Patch Discovery Completed, Next discovery will be at {0}", m_TimeToExecute.ToString());
			}
            
			// Resubmitting itself to the command manager, with the time set just above, is what
			// keeps this discovery recurring.
			WsusCommandsManager.Instance.SubmitCommand(this);
		}
		#endregion
	}
}
