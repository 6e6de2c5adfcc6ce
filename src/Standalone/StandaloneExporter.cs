/*
 * Exports the scene as a standalone package through the renderer's capture API, blocking the
 * caller until the renderer reports completion. Each instance picks its own randomly named
 * directory under the temp path once, uses it for every export it runs, and deletes it in Cleanup.
 */
using Eltador.FileSystem;
using Eltador.Localization;
using Eltador.Renderer;
using Eltador.RendererApi;
using Eltador.Standalone;
using System.Threading;
using System.IO;

namespace Eltador.ViewModels.Standalone
{
    using Commands = Eltador.Localization.Commands;

    public sealed class StandaloneExporter : IStandaloneExporter
    {
        /// <summary>
        /// Location of the portable / standalone
        /// </summary>
        public string TargetTempDir { get; }
        
        private readonly IEltadorInstance _instance;
        private readonly IFileSystemProvider _fileSystemProvider;

        public StandaloneExporter(IEltadorInstance instance, IFileSystemProvider fileSystemProvider)
        {
            TargetTempDir = Path.Combine(Eltador.FileSystem.TempPath.GetTempPath(), "EnscExp-" + Path.GetRandomFileName());
            _instance = instance;
            _fileSystemProvider = fileSystemProvider;
        }

        public void ExportScene(string standaloneName, StandaloneMode mode)
        {
            // The defaults stand for failure: if the capture API is unavailable, startResult stays
            // IncomingMessageFailure and the method throws before waiting.
            var resultCode = EltadorResult.Error;
            var startResult = EltadorResult.IncomingMessageFailure;
            string resultMessage = "";
            var waitHandle = new AutoResetEvent(false);
            // Called by the renderer when the export finishes; it records the code and message,
            // then releases the wait below.
            void Callback(int code, string? message)
            {
                resultCode = (EltadorResult)code;
                resultMessage = message!;
                waitHandle.Set();
            }

            using (var scope = _instance.BeginApiScope())
            {
                if (scope.TryGetCaptureApi(out var captureApi))
                {
                    startResult = captureApi.StartCreateStandalone(TargetTempDir, standaloneName, mode, Callback);
                }
            }
            
            // A start failure throws right away, so the method never waits for a callback that may
            // not come.
            if (startResult != EltadorResult.Success)
            {
                throw new EltadorRendererException(startResult, Commands.StandaloneExport_Error_Title);
            }
            
            // Blocks with no timeout until Callback has run.
            waitHandle.WaitOne();

            // A failed export throws with the renderer's own message.
            if (resultCode != EltadorResult.Success)
            {
                throw new EltadorRendererException(resultCode, resultMessage);
            }
        }

        public void Cleanup()
        {
            // Any error while checking or deleting the directory is swallowed, so Cleanup never
            // throws.
            try
            {
                if (_fileSystemProvider.DirectoryExists(TargetTempDir))
                {
                    _fileSystemProvider.DeleteDirectory(TargetTempDir, true);
                }
            }
            catch { }
        }
    }
}
