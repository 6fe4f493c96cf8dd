/*
 * Abstracts a device identity that exposes keys and signs messages.
 */
namespace SnipQueue.Services;
internal interface ITrialIdentity
{
    bool Exists { get; }
    string Device { get; }
    string PublicKey { get; }
    string Sign(string message);
}
