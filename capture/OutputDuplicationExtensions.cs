using SharpDX;
using SharpDX.DXGI;

namespace User.IxteNia
{
    // O SharpDX 4.0.1 (o único servido) não tem TryAcquireNextFrame: o AcquireNextFrame dele
    // lança SharpDXException. Aqui a falha volta como o Result que ele informa (WaitTimeout no
    // tempo esgotado), como o ScreenBand.Read espera.
    static class OutputDuplicationExtensions
    {
        public static Result TryAcquireNextFrame(this OutputDuplication dup, int timeoutInMilliseconds,
            out OutputDuplicateFrameInformation info, out SharpDX.DXGI.Resource frame)
        {
            try
            {
                dup.AcquireNextFrame(timeoutInMilliseconds, out info, out frame);
                return Result.Ok;
            }
            catch (SharpDXException e)
            {
                info = default(OutputDuplicateFrameInformation);
                frame = null;
                return e.ResultCode;
            }
        }
    }
}
