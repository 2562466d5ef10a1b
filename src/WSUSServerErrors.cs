/*
 * Keeps the latest WSUS error texts and per-approval failure counts in a persisted configuration
 * file, loaded when the single instance is created. Setting an error text saves at once and raises
 * a change flag. The failure counts are set in memory between StartUpdating, which zeroes them,
 * and StopUpdating, which saves them and raises the flag only when asked to. HasChangedReset reads
 * and clears the flag in one atomic step.
 */
using System.Xml.XPath;
using System.Threading;
using System.Security.Cryptography;

using Microsoft.UpdateServices.Administration; 

using com.branovik.agent.framework;
using com.branovik.agent.framework.serverproxy;
using com.branovik.agent.framework.AssetDiscovery;
using com.branovik.agent.framework.Configuration;

namespace WSUSManager
{
	[ConfigurationFile("WSUSServerErrors.xml", @"../persistence" )]
	public class WSUSServerErrors : ConfigurationFile
	{
		/**The singleton instance that will persist the wsus error configuration during runtime */
		private static readonly WSUSServerErrors instance = new WSUSServerErrors();

		// declaring and intializing field for tracking changes - HasChanged
		private int _HasChanged = 0;

		[ConfigurationItem]
		private string patchApprovalError;

        [ConfigurationItem]
        private string groupConfigError;
		
		#region constructor
		private WSUSServerErrors() 
		{
			Load();
		}
		#endregion

		#region public members


		public static WSUSServerErrors Instance
		{
			get { return instance; 
			}
		}


		public string PatchApprovalError
		{
			get { return patchApprovalError; 
			}

			set
			{
				patchApprovalError = value;           
				Save();
				Interlocked.Exchange(ref _HasChanged, 1); // track setter access
			}
		}

		public string GroupConfigError
		{
			get { return groupConfigError; 
			}

			set
			{
				groupConfigError = value;           
				Save();
				Interlocked.Exchange(ref _HasChanged, 1); // track setter access
			}
		}

		/// <summary>
		/// Reading this property has a side effect: the compare-exchange swaps 1 back to 0. It
		/// therefore returns true once per raised flag, and only to the first reader.
		/// </summary>
		public bool HasChangedReset
		{
			get
			{
				return (Interlocked.CompareExchange(ref _HasChanged, 0, 1) == 1);
			}

		}

		
		[ConfigurationItem]
		private int _ApprovalForInstallFailed;
		/// <summary>
		/// Setting a count neither saves nor raises the flag. StopUpdating saves the whole batch.
		/// </summary>
		public int ApprovalForInstallFailed
		{
			get
			{
				return this._ApprovalForInstallFailed;
			}

			set
			{
				this._ApprovalForInstallFailed = value;
			}
		}

		[ConfigurationItem]
		private int _ApprovalForUnInstallFailed;
		public int ApprovalForUnInstallFailed
		{
			get
			{
				return this._ApprovalForUnInstallFailed;
			}

			set
			{
				this._ApprovalForUnInstallFailed = value;
			}
		}


		[ConfigurationItem]
		private int _DeclinedFailed;
		public int DeclinedFailed
		{
			get
			{
				return this._DeclinedFailed;
			}

			set
			{
				this._DeclinedFailed = value;
			}
		}


		[ConfigurationItem]
		private int _NotApprovedFailed;
		public int NotApprovedFailed
		{
			get
			{
				return this._NotApprovedFailed;
			}

			set
			{
				this._NotApprovedFailed = value;
			}
		}


		/// <summary>
		/// Zeroes the counts in memory only. Nothing is saved until StopUpdating.
		/// </summary>
		public void StartUpdating()
		{
			this.DeclinedFailed = 0;
			this.ApprovalForInstallFailed = 0;
			this.ApprovalForUnInstallFailed = 0;
			this.NotApprovedFailed = 0;
		}

		/// <summary>
		/// Saves every configuration item, including both error texts. The flag is raised only when
		/// hasChanged is true, so an unchanged batch is written without being reported.
		/// </summary>
		public void StopUpdating(bool hasChanged)
		{
			Save();
			if (hasChanged)
			{
				Interlocked.Exchange(ref _HasChanged, 1); // track setter access
			}
		}


		/// <summary>
		/// Names must match exactly, including case, and any other name is ignored. Counts set here
		/// stay unsaved until StopUpdating.
		/// </summary>
		public void SetFailedApprovals(string approvalName, int nrFailed)
		{
			switch (approvalName)
			{
				case "Declined":
					this.DeclinedFailed = nrFailed;
					return;
                    
				case "Install":
                    this.ApprovalForInstallFailed = nrFailed;
					return;

				case "Uninstall":
					this.ApprovalForUnInstallFailed = nrFailed;
					return;

				case "NotApproved":
					this.NotApprovedFailed =nrFailed;
					return;

				default:
					return;
			}
		}


		#endregion

	}
}
