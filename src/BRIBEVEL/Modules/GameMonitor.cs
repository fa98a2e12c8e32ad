/*
 * Component reached through the static Instance of its AutoCreateManager base; the static
 * GameInitialized method and the IsGameplay setter both forward to that instance. Awake runs the
 * base setup before the monitor's own setup. The PerformanceReporter coroutine loops forever.
 * Every _performanceReportInterval seconds it samples the AFPSCounter frame-rate and memory
 * counters, sends them through logger as one "performanceReport" event, and resets the counters so
 * the next report covers only the next interval. The isGameplay flag set from outside is copied
 * into each report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BRIBEVEL.Modules
{
    public class GameMonitor : AutoCreateManager<GameMonitor>
    {

        #region Variables
        /// <summary>
        /// Seconds between performance reports, measured by WaitForSeconds in scaled game time; 120
        /// means one report every two minutes.
        /// </summary>
        private static float _performanceReportInterval = 120f;
        private static bool _gameInitialized = false;
        #endregion

        #region Fields and Services
        Monitor logger;
        /// <summary>
        /// Written only through the static IsGameplay setter and sent as "True" or "False" in each
        /// performance report.
        /// </summary>
        bool isGameplay;
        #endregion
        #region Initialization
        public static void GameInitialized()
        {
            GameMonitor.Instance.MarkGameAsInitialized();
        }


        /// <summary>
        /// Write-only, since there is no getter; the value can only be observed in the reports.
        /// </summary>
        public static bool IsGameplay
        {
            set
            {
                GameMonitor.Instance.isGameplay = value;
            }
        }



        /// <summary>
        /// Unity calls this once at startup, after the first scene loads, which is the attribute's
        /// default timing.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        static void InitializeOnLoadMethod()
        {
            Initialize();
        }

        static void Initialize()
        {
        }

        /// <summary>
        /// base.Awake comes first so the base class finishes its setup before the monitor's own
        /// setup runs.
        /// </summary>
        override protected void Awake()
        {
            base.Awake();
            InitializeGameMonitor();
        }
        #endregion

        #region Game Monitorization
        void InitializeGameMonitor()
        {
        }

        void MarkGameAsInitialized()
        {
        }
        #endregion
        #region Coroutines

        private IEnumerator PerformanceReporter()
        {
            // One dictionary is reused across iterations. When a later minimum or maximum is
            // negative, the maxFps or minFps key from an earlier report stays in the event.
            var parameters = new Dictionary<string, string>();
            while (true)
            {
                yield return new WaitForSeconds(_performanceReportInterval);
                // With no counter instance, the loop waits one extra frame and goes back to the
                // top, so the next attempt comes a full interval later.
                if (CodeStage.AdvancedFPSCounter.AFPSCounter.Instance == null)
                {
                    yield return null;
                    continue;
                }
                // Both counters are refreshed before reading so the Last* values describe the
                // interval that just ended.
                CodeStage.AdvancedFPSCounter.AFPSCounter.Instance.fpsCounter.Refresh();
                CodeStage.AdvancedFPSCounter.AFPSCounter.Instance.memoryCounter.Refresh();
                parameters["fps"] = String.Format("{0}", CodeStage.AdvancedFPSCounter.AFPSCounter.Instance.fpsCounter.LastAverageValue);

                if (CodeStage.AdvancedFPSCounter.AFPSCounter.Instance.fpsCounter.LastMaximumValue >= 0)
                {
                    parameters["maxFps"] = String.Format("{0}", CodeStage.AdvancedFPSCounter.AFPSCounter.Instance.fpsCounter.LastMaximumValue);
                }

                if (CodeStage.AdvancedFPSCounter.AFPSCounter.Instance.fpsCounter.LastMinimumValue >= 0)
                {
                    parameters["minFps"] = String.Format("{0}", CodeStage.AdvancedFPSCounter.AFPSCounter.Instance.fpsCounter.LastMinimumValue);
                }

                // Allocated plus managed memory as a percent of total. Example: 300 and 100 out of
                // 800 gives 100 * 400 / 800 = 50, written with N2 as "50.00".
                long memAlloc = CodeStage.AdvancedFPSCounter.AFPSCounter.Instance.memoryCounter.LastAllocatedValue +
                    CodeStage.AdvancedFPSCounter.AFPSCounter.Instance.memoryCounter.LastMonoValue;

                long memTotal = CodeStage.AdvancedFPSCounter.AFPSCounter.Instance.memoryCounter.LastTotalValue;
                float memPercentUsage = 100f * memAlloc / memTotal;

                parameters["mem"] = String.Format("{0:N2}", memPercentUsage);
                parameters["memAlloc"] = String.Format("{0:N2}", memAlloc);
                parameters["memTotal"] = String.Format("{0:N2}", memTotal);
                parameters["isGameplay"] = isGameplay.ToString();

                // The reset comes after logging so the next report's average, minimum and maximum
                // come only from the following interval.
                logger.LogEvent("performanceReport", parameters);
                CodeStage.AdvancedFPSCounter.AFPSCounter.Instance.fpsCounter.ResetAverage();
                CodeStage.AdvancedFPSCounter.AFPSCounter.Instance.fpsCounter.ResetMinMax(false);
            }
        }
        #endregion
    }

    

}
