using System.Runtime.CompilerServices;

// The request handlers the façades create (Activate, Signup, GetUserFlags, CMF, Upload, ...) are
// internal; the test assembly drives them as the façades do.
[assembly: InternalsVisibleTo("Dalvonia.Tests")]
