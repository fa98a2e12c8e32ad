/*
 * Module data asset with localization settings: the language id list, the AppId that
 * LocalizationManager reads, and project and key fields for a remote translation service. Data
 * loads the asset on first access and caches it in m_data.
 */
using System.Collections.Generic;
using BRIBEVEL.Modules.LocalizationModule;
using UnityEngine;

namespace BRIBEVEL.Modules.LocalizationModule
{	
	public class LocalizationData : ModuleData
	{

		public static LocalizationData Data
		{
			get
			{
				if (m_data == null)
				{
					m_data = Load<LocalizationData>();
				}
				return m_data;
			}
		}

		public const string DefaultBaseLanguage = "en";

		public List<string> Languages;
		

		// Remote Localization
		[Header("Remote Localization")]
		public string AppId;

		// One Sky API
		[Header("OneSky API")]
		public string OneSkyProjectId;
		public string OneSkyApiKey;
		public string OneSkyApiSecret;

		private static LocalizationData m_data;
	}
}
