/*
 * Serves IBase64Converter: reads the whole file into memory, then returns its bytes as Base64
 * text.
 */
using System;
using System.IO;
using DorvoLio.Base64Utils;

[assembly: Xamarin.Forms.Dependency(typeof(LORRERA.Droid.Services.Base64Converter))]

namespace LORRERA.Droid.Services
{
    public class Base64Converter : IBase64Converter
    {
        public string ToBase64(string path) => Convert.ToBase64String(File.ReadAllBytes(path));
    }
}
