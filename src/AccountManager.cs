/*
 * Gives static access to the auto-created singleton instance of an account type T.
 */
using Framework;
using UnityEngine;
using UnityEngine.SocialPlatforms;

public class AccountManager<T> : AutoCreateManager<T> where T : MonoBehaviour
{
	public static T AccountInstance
	{
		get
		{
			return AutoCreateSingleton<T>.Instance;
		}
	}
}
