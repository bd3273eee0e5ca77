/*
 * Records whether the keyboard model was detected, undetermined, or chosen by the user.
 */
namespace TORLEVEX.Core.KeyboardModel;

public enum KeyboardModelDetectionStatus
{
    ReliablyDetected,
    Undetermined,
    UserSelected
}
