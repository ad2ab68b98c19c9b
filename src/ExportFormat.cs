/*
 * Enumerates two audio formats, Mp3 and Wav, as plain enum choices.
 */
namespace TripperSnipper;

public enum ExportFormat { Mp3, Wav }
