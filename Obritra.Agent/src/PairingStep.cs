namespace Obritra.Agent;

/// <summary>
/// The step of a pairing that failed; PairingFailure.ResourceKey picks the message from it.
/// </summary>
internal enum PairingStep
{
    Service,
    Cancel,
    Begin,
    Address,
    Browser,
    Approval,
    Activation,
}
