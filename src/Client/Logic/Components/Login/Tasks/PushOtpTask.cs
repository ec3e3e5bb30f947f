/*
 * Mutable holder pairing a task with canceled and result flags.
 */
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Login.Tasks;

public class FIDO2OtpTask : PushOtpTask;

public class PushOtpTask
{
    public Task Task { get; set; }
    public bool Canceled;
    public bool HasResult;
}
