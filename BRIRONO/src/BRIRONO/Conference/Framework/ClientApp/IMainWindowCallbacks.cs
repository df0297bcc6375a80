/*
 * Declares the operations a view model can ask of its window: sizing, closing, minimizing,
 * restoring, and fetching the video handle.
 */
using System;

namespace BRIRONO.Conference.Framework.ClientApp
{
    public interface IMainWindowCallbacks
    {
        IntPtr GetVideoHandle();
        void SetWindowSize(double Width, double Height, Boolean IsResizable);
        void Close();
        void Minimize();
        void RestoreAndBringToFront();
    }
}
