/*
 * The products a fixed trial key can belong to (the value indexes FixedTrialKey's salt and hash
 * tables, so Uvg is 1, Uvc 2, Udc 3; UvgView is the viewer's name for Uvg), and the outcome of
 * checking a key (Granted is the app's name for Valid).
 */
namespace SolneRel.Pro.Core;

public enum FixedTrialProduct
{
    None = 0,
    Uvg = 1,
    Uvc = 2,
    Udc = 3,
    UvgView = Uvg,
}

public enum FixedTrialResult
{
    NotKey,
    Expired,
    Valid,
    Granted = Valid,
}
