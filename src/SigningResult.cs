/*
 * Holds a signing outcome: success flag, output path, output and error text.
 */
namespace VallaNex;

public class SigningResult
{
    public bool Success { get; set; }
    public string OutputPath { get; set; } = "";
    public string Output { get; set; } = "";
    public string Error { get; set; } = "";
}
