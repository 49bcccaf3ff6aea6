namespace Zaldelin.App.Logic;

/// <summary>Pure setup logic (no shell/registry dependencies): the three
/// ordered steps and their pass/fail, what each displays, and when setup is
/// complete. The shell observes live state into a <see cref="SetupSnapshot"/>
/// and renders a <see cref="SetupChecklist"/>.</summary>
public sealed record SetupSnapshot(bool SignedIn, bool ServiceReady, bool CertificateTrusted);

/// <remarks>
/// The certificate step says "Trust certificate", not "Install".
/// </remarks>
public sealed record SetupChecklist(
    StepStatus SignIn, StepStatus Service, StepStatus Certificate)
{
    /// <summary>
    /// The checklist counts as complete only when all three steps are Done. Current and Pending
    /// both block completion.
    /// </summary>
    public bool IsComplete =>
        SignIn == StepStatus.Done && Service == StepStatus.Done && Certificate == StepStatus.Done;

    /// <summary>The current step (1-based), or 0 when none is current.</summary>
    public int CurrentStep => SignIn == StepStatus.Current ? 1
        : Service == StepStatus.Current ? 2
        : Certificate == StepStatus.Current ? 3 : 0;

    /// <summary>Trust is available only once Service is done.</summary>
    public bool CanTrust => Service == StepStatus.Done && Certificate != StepStatus.Done;

    /// <summary>
    /// Every value other than SignIn and Service falls through to the certificate text.
    /// </summary>
    public static string Title(SetupStep step) => step switch
    {
        SetupStep.SignIn => "Sign in to Zaldelin",
        SetupStep.Service => "Enable the Zaldelin service",
        _ => "Trust certificate",
    };

    public static string Detail(SetupStep step) => step switch
    {
        SetupStep.SignIn => "Sign into your Zaldelin account to proceed.",
        SetupStep.Service => "Zaldelin’s background service routes AI requests on this PC. "
            + "It starts with Windows.",
        _ => "Lets Zaldelin read AI requests locally. "
            + "Windows asks you to confirm: choose Yes.",
    };

    /// <summary>Done steps stay Done; the first not done is Current, the rest Pending.</summary>
    public static SetupChecklist Evaluate(SetupSnapshot s)
    {
        // Array order fixes step order. Done is taken from the snapshot, not from position, so
        // (false, true, true) yields Current, Done, Done, with CurrentStep 1.
        var done = new[] { s.SignedIn, s.ServiceReady, s.CertificateTrusted };
        var statuses = new StepStatus[3];
        var currentAssigned = false;
        for (var i = 0; i < 3; i++)
        {
            if (done[i])
                statuses[i] = StepStatus.Done;
            else if (!currentAssigned)
            {
                // Only the first unfinished step becomes Current. When every step is done, none
                // is, and CurrentStep is 0.
                statuses[i] = StepStatus.Current;
                currentAssigned = true;
            }
            else
                statuses[i] = StepStatus.Pending;
        }

        return new SetupChecklist(statuses[0], statuses[1], statuses[2]);
    }
}
