/*
 * On start, sends each diamond from the circle centre to a random point within the radius, holds
 * it there, then moves it to the final target.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PiggyBank.DiamondAnim
{
    public class DiamondSpreadManager : MonoBehaviour
    {

        [SerializeField] float _radius;
        [SerializeField] RectTransform _circleCenter;
        [SerializeField] RectTransform _finalTarget;

        [SerializeField] List<FallingDiamond> _diamonds;

        [SerializeField] float _timeToGetToCircle;
        [SerializeField] float _delayAtCircle;
        [SerializeField] float _timeToFinalPosition;

        void Start()
        {
            float delay = 0;
            foreach(FallingDiamond diamond in _diamonds)
            {
                diamond.gameObject.SetActive(true);
                float rot = Random.Range(-20f, 20f);
                float timeInside = Random.Range(-10f, 10f);
                var radius = Random.insideUnitCircle * _radius + _circleCenter.anchoredPosition;
                // Each diamond's hold lasts longer by twice the running delay, so the diamonds
                // leave the circle one after another. The delay grows by about 0.033 per diamond,
                // plus or minus 0.03.
                diamond.Init(_circleCenter.anchoredPosition, new PathNode[] {
                    new PathNode(radius,_timeToGetToCircle,rot),
                    new PathNode(radius,(_delayAtCircle +delay*2),0),
                    new PathNode(_finalTarget.anchoredPosition,_timeToFinalPosition,timeInside),
                });
                delay += 0.0333f + Random.Range(-0.03f, 0.03f);
            }
        }
    }
}
