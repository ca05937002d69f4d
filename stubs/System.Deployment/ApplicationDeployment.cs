// Stand-in for ClickOnce's System.Deployment, which Mono ships without ApplicationDeployment.
// It holds only what DNGModules calls, and behaves as for a program that was not installed
// through ClickOnce: CurrentDeployment throws.
using System;

namespace System.Deployment.Application
{
    public class ApplicationDeployment
    {
        public static ApplicationDeployment CurrentDeployment
        {
            get { throw new InvalidOperationException("The application was not deployed through ClickOnce."); }
        }

        public Version CurrentVersion
        {
            get { return null; }
        }
    }
}
