/*
 * Module data asset holding the Android billing public key read by Iap.Initialize, along with
 * debug item and subscription ids. Data loads the asset on first access and keeps it in a static
 * field. OnValidate trims the key whenever the asset is edited.
 */
using UnityEngine;

namespace BRIBEVEL.Modules.IAPModule
{
	public class IapData: ModuleData
	{
		#region Public variables
		public string AndroidPublicKey;

		// Debug
		[Header ("Debug")]
		public string ItemId;
		public string SubscriptionId;
		public string SubscriptionIdUpgrade;

		// Static
		private static IapData m_data;
		#endregion

		#region Properties
		public static IapData Data
		{ 
			get { 
				if (m_data == null) 
					m_data = IapData.Load<IapData> ();
				return m_data;
			}
		}
			
		#endregion

		private void OnValidate ()
		{
			AndroidPublicKey = AndroidPublicKey.Trim ();
		}
		
	}
}
