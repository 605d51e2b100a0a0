/*
 * Four appliance states; a new SOLNOTECApplianceDevice starts as offline.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECApplianceStatus
    {
        idle,
        active,
        heating,
        offline
    }
}
