/*
 * Defines certificate job states, from Pending to Committed, RolledBack or Failed, plus a
 * two-value step outcome.
 */
namespace ControlPlane.Core.Domain
{
    public enum CertificateJobState { Pending, ValidatingDomain, Issuing, Deploying, Verifying, Committed, RolledBack, Failed }
    public enum StepOutcome { Success, Failure }
}
