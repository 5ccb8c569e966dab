// Stand-in for Google.Cloud.Speech.V1 (not served by NuGet here): the two types the project reads.
using System.Collections.Generic;

namespace Google.Cloud.Speech.V1
{
    public class SpeechContext
    {
        public List<string> Phrases { get; } = new();
    }

    public class SpeechRecognitionAlternative
    {
        public string Transcript { get; set; } = "";
    }
}
