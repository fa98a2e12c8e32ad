/*
 * A coroutine that checks every ten seconds. In the menus it asks the StartBattleController to
 * find a match in one fixed playing mode that has no play data. In battle it exits through the
 * GameHud once networking is inactive or a match result screen exists.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class AutoPlay : MonoBehaviour {

	void Start () {
	}

	IEnumerator StartAutoPlay(){
		while(true){
			yield return new WaitForSeconds(10);
			switch(App.State){
				case App.AppState.Menus:
						yield return new WaitForSeconds(3);
						var sbc = FindObjectOfType<StartBattleController>();
						if(sbc != null){
							var gameMode = App.PlayingModes.PlayingModes.Find(x => x.ModeData.UniqueId == new UniqueId("a6581339-60ad-444c-6979-ba80465b041a") && x.PlayData == null );
							sbc.OnFindMatch(gameMode);
							yield return new WaitForSeconds(10);
							// This only logs; the loop tries again on its next pass.
							if(App.State != App.AppState.Battle) {
								Debug.Log("Cannot find match");
							}
						}
					break;
				case App.AppState.Battle:
						var netManager = App.NetworkManager;
						if(netManager != null){
							if(netManager.isNetworkActive == false || FindObjectOfType<MachResultScreen>() != null ){
								FindObjectOfType<GameHud>().Exit();
							}
						}
						else
							Debug.Log("fail to start battle");
					break;

			}
		}
	}
}
