/*
 * Turns an OTP initialization response into the IOtpSeed kind named by its Type string and logs
 * which kind arrived. Each kind takes only the response fields it needs.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Controller
{
    internal static class OtpSeedContractExtension
    {
        internal static IOtpSeed ToSeed(
            this OtpInitializationResponseContract otpInitializationResponseContract)
        {
            // The match is exact and case-sensitive, so "secret" or "push" would fall through to
            // the default branch.
            switch (otpInitializationResponseContract.Type)
            {
                case "Secret":
                    Log.Info("New OTP Secret is received.");
                    return new SecretOtp(
                        otpInitializationResponseContract.Secret,
                        otpInitializationResponseContract.Barcode,
                        otpInitializationResponseContract.OtpAuthUrl,
                        otpInitializationResponseContract.InputType);
                case "RadiusChallenge":
                    Log.Info($"Radius Challenge received. Message: {otpInitializationResponseContract.ResponseMessage}");
                    return new RadiusChallenge(
                        otpInitializationResponseContract.ResponseMessage,
                        otpInitializationResponseContract.State,
                        otpInitializationResponseContract.Timeout,
                        otpInitializationResponseContract.InputType);
                case "Push":
                    Log.Info("Push OTP received.");
                    return new PushOtp(
                        otpInitializationResponseContract.SendPassword,
                        otpInitializationResponseContract.Timeout);
                case "Fido2":
                    Log.Info("FIDO2 OTP received.");
                    return new FIDO2Otp(
                        otpInitializationResponseContract.Challenge,
                        otpInitializationResponseContract.IsRegistrationFlow);
                // Any Type not listed above, including null, produces a NoSeed that keeps only the
                // input type. That is logged as the user's seed already being initialized.
                default:
                    Log.Info("OTP seed is already initialized for this user.");
                    return new NoSeed(otpInitializationResponseContract.InputType);
            }
        }
    }
}
