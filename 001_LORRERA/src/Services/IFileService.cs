/*
 * File operations: SplitFile splits by a megabyte limit and returns strings, CopyFile takes a
 * selfie flag, and UploadFile returns nothing to await.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LORRERA.Services {
    public interface IFileService {
        Task<List<String>> SplitFile(int MaxFileSizeMB, String FileName, String PathCurrent=null);
        Task CopyFile(String from, String to, bool isSelfie);
        void UploadFile(String FileName);
    }
}
