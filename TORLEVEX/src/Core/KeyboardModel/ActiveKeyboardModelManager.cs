/*
 * Holds one process-wide keyboard model profile and its detection status, starting from the
 * registry default and Undetermined. SetActiveProfile replaces both together and raises
 * ProfileChanged only when the profile changes. ResetForTesting restores the starting values
 * without raising the event.
 */
namespace TORLEVEX.Core.KeyboardModel;

public static class ActiveKeyboardModelManager
{
    private static KeyboardModelProfile _activeProfile = KeyboardModelRegistry.Default;
    private static KeyboardModelDetectionStatus _currentStatus = KeyboardModelDetectionStatus.Undetermined;

    public static KeyboardModelProfile CurrentProfile => _activeProfile;
    public static KeyboardModelDetectionStatus CurrentStatus => _currentStatus;

    public static event EventHandler<KeyboardModelProfile>? ProfileChanged;

    public static void SetActiveProfile(KeyboardModelProfile profile, KeyboardModelDetectionStatus status)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // Any other instance counts as a change, even one with an equal FamilyCode, while passing
        // the same instance with a new status updates the status silently.
        bool changed = !ReferenceEquals(_activeProfile, profile) || _activeProfile.FamilyCode != profile.FamilyCode;
        _activeProfile = profile;
        _currentStatus = status;

        if (changed)
        {
            ProfileChanged?.Invoke(null, profile);
        }
    }

    public static void ResetForTesting()
    {
        _activeProfile = KeyboardModelRegistry.Default;
        _currentStatus = KeyboardModelDetectionStatus.Undetermined;
    }
}
