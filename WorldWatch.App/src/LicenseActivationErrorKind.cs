/*
 * Names the kinds of licence activation error; None is the zero value, so an unset field reads as
 * None.
 */
namespace WorldWatch.App;

public enum LicenseActivationErrorKind
{
    None,
    InvalidFormat,
    NotFound,
    Network,
    Unexpected,
}
