/*
 * Concatenates several video files into one output file. Callers can check whether the files can
 * be joined and ask for the output extension and content type. Progress is reported as a float,
 * and cancellation comes through the token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TelroVel.Services.Video
{
    public interface IVideoJoinService
    {
        void GetOutputFileExtensionAndContentType(IEnumerable<string> srcFilePaths, out string extension, out string contentType);
        Task JoinVideoFilesAsync(IEnumerable<string> srcFilePaths, string dstFilePath, Action<float> progressCallback, CancellationToken cancellationToken);
        bool VideoFilesCanBeJoined(IEnumerable<string> srcFilePaths);
    }
}
