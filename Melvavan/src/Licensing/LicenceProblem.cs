namespace Melvavan.Licensing;

/// <summary>Raison pour laquelle une licence signée est refusée, dans l'ordre des vérifications.</summary>
public enum LicenceProblem
{
    None,
    UnknownSigningKey,
    BadSignature,
    Unreadable,
    OtherProduct,
    OtherComputer,
    Expired,
}
