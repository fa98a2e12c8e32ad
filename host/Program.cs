// Console entry of the start: builds the main scene and runs the player loop until Application.Quit or the time limit.
using System;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            HostOptions options;
            try
            {
                options = HostOptions.Parse(args);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(HostOptions.Usage);
                return 2;
            }
            Milestones milestones = MainScene.Build(options, Console.WriteLine);
            Engine.RunRealtime(options.TimeLimitSeconds, () =>
            {
                milestones.Poll();
                return false;
            });
            return Engine.ExitCode;
        }
    }
}
