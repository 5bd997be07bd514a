/*
 * A command-line probe that reports a firmware state through its process exit code. The argument
 * "HEP" returns 1 when the BIOS hardware-persistence activation state is one of five listed
 * states. The argument "P21" returns 1 when the P21 state query succeeds and its provision state
 * is not UInt16.MaxValue. Any other argument, no argument, a failed query or an exception inside
 * either check gives 0.
 */
using hp.Platform.Shared;
using hp.Platform.Shared.Bios.HardwarePersistence;
using hp.Platform.Shared.Bios.P21;
using System;

namespace InstallerHelper
{
    class Program
    {
        static int Main(string[] args)
        {

            int returnCode = 0;

            if (args == null || args.Length == 0)
            {
                return returnCode;
            }

            // The argument is trimmed and then compared case-sensitively, so " HEP " matches but
            // "hep" does not.
            if (args[0].Trim().Equals("HEP"))
            {
                return (int)GetHepState();
            }else if (args[0].Trim().Equals("P21")){
                return CheckIfPlatformSupportsSureRun();
            }

            return returnCode;
        }
        static uint GetHepState()
        {
            uint retValue = 0;
            try
            {
                retValue = 0;
                BiosHepState hepState;
                if (SystemInterface.GetBiosHepState(out hepState) == SystemReturnCode.Success)
                {
                    // Any activation state not listed here leaves the result at 0.
                    if (hepState.ActivationState == HepActivationState.Armed ||
                        hepState.ActivationState == HepActivationState.Provisioning ||
                        hepState.ActivationState == HepActivationState.Awaiting_Reboot ||
                        hepState.ActivationState == HepActivationState.Awaiting_StatusCode ||
                        hepState.ActivationState == HepActivationState.Refreshing)
                    {
                        retValue = 1;
                    }
                }
            }
            catch
            {
            }
            return retValue;
        }


        static int CheckIfPlatformSupportsSureRun()
        {
            const int UNSUPPORTED = 0;
            const int SUPPORTED = 1;

            int supportState = UNSUPPORTED;
            try
            {
                P21State p21State;
                if (SystemInterface.GetP21State(out p21State) == SystemReturnCode.Success)
                {
                    // A provision state of 65535 gives 0, and any other value, including 0, gives
                    // 1.
                    if ((int)p21State.ProvisionState == UInt16.MaxValue)
                        supportState = UNSUPPORTED;
                    else
                        supportState = SUPPORTED;
                        
                }

            }
            catch 
            {
 
            }

            return supportState;
        }
    }
}
