/*
 * Gives each predefined recording slot a numeric id and a display name, in one nested class per
 * slot. Ambient is 0, Input1 is 1 and Input2 is 2.
 */
namespace NortaRio.Contracts
{
    public static class KnownRecordingsIDs
    {
        public static class Ambient {
            /// <summary>
            /// These are get-only static properties, not constants, so they cannot serve as switch
            /// case labels.
            /// </summary>
            public static int Id { get; } = 0;
            public static string Name { get; } = "Ambient";
        }
        public static class Input1
        {
            public static int Id { get; } = 1;
            public static string Name { get; } = "Input 1";
        }
        public static class Input2
        {
            public static int Id { get; } = 2;
            public static string Name { get; } = "Input 2";
        }
    }
}
