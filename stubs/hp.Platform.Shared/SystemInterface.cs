// Stand-in for the firmware library that InstallerHelper imports (BIOS HEP and P21 queries).
// It only reports the states given in environment variables:
//   HEP_ACTIVATION_STATE  a HepActivationState name, e.g. Armed or Inactive
//   P21_PROVISION_STATE   a number, e.g. 65535 (unsupported) or 1
// An unset or unparsable variable gives SystemReturnCode.NotAvailable.
using System;
using hp.Platform.Shared.Bios.HardwarePersistence;
using hp.Platform.Shared.Bios.P21;

namespace hp.Platform.Shared
{
    public enum SystemReturnCode
    {
        Success = 0,
        NotAvailable = 1
    }

    public static class SystemInterface
    {
        public static SystemReturnCode GetBiosHepState(out BiosHepState state)
        {
            state = new BiosHepState();
            if (!Enum.TryParse(Environment.GetEnvironmentVariable("HEP_ACTIVATION_STATE"), out HepActivationState value)
                || !Enum.IsDefined(typeof(HepActivationState), value))
                return SystemReturnCode.NotAvailable;
            state.ActivationState = value;
            return SystemReturnCode.Success;
        }

        public static SystemReturnCode GetP21State(out P21State state)
        {
            state = new P21State();
            if (!ushort.TryParse(Environment.GetEnvironmentVariable("P21_PROVISION_STATE"), out ushort value))
                return SystemReturnCode.NotAvailable;
            state.ProvisionState = value;
            return SystemReturnCode.Success;
        }
    }
}

namespace hp.Platform.Shared.Bios.HardwarePersistence
{
    public enum HepActivationState
    {
        Inactive,
        Armed,
        Provisioning,
        Awaiting_Reboot,
        Awaiting_StatusCode,
        Refreshing
    }

    public class BiosHepState
    {
        public HepActivationState ActivationState { get; set; }
    }
}

namespace hp.Platform.Shared.Bios.P21
{
    public class P21State
    {
        public ushort ProvisionState { get; set; }
    }
}
