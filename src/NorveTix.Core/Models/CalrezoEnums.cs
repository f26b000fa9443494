/*
 * Account kinds and upgrade statuses; Personal and Latest are the zero defaults.
 */
namespace NorveTix.Core.Models;

public enum CalrezoAccountKind
{
    Personal,
    Team
}

public enum CalrezoUpgradeStatus
{
    Latest,
    Optional,
    Forced,
    Beta,
    Stable
}
