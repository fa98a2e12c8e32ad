/*
 * Fetches the public profile for an id and, once it arrives, shows it beside the current local
 * profile so the two can be compared. A failed fetch leaves both panels hidden.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;

public class LinkAccountFoundWindow : GameScreen.Window
{
    [SerializeField]
    private LinkAccountProfile _server;

    [SerializeField]
    private LinkAccountProfile _local;

    public void Setup( UniqueId serverId )
    {
        // Both panels are hidden first so neither shows old data while the fetch is running.
        _server.gameObject.SetActive( false );
        _local.gameObject.SetActive( false );

        StartCoroutine( ProfileWindow( serverId ) );
    }

    IEnumerator ProfileWindow( UniqueId publicId )
    {
        var profile = App.GetPublicUserProfile( publicId );
        yield return profile;
        
        if ( !profile.IsFaulted )
        {
            var r = profile.Result;
            var userProfile = r.Create( App.UserProfileData );
            
            _server.Setup( userProfile );
            _local.Setup( App.UserProfile );
            
            _server.gameObject.SetActive( true );
            _local.gameObject.SetActive( true );
        }
    }
}
