/*
 * Filter choices, from all entries down to individual kinds of failure.
 */
namespace SnmpEnabler.Controls.Helpers
{
    public enum FilterType
    {
        Undefined,

        All,    //all
        FailedOnly, // failed only
        NotResponding,
        LoginFailed,
        StarttingFailed,
        ConfiguringFailed
    }
}
