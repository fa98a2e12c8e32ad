/*
 * A claimable factory that can also accept a profile change and exposes a Type for that injected
 * data.
 */
using static User.LocalProfile;

public abstract class ClaimableFactoryInjectableData : ClaimableFactoryData
{
    public abstract void InjectData(IProfileChange change);

    public abstract System.Type GetInjectDataType { get; }
}
