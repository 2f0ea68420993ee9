using System.Collections;
using QRCoder;
using QRCoder.Exceptions;

namespace FlightKit;

/// <summary>
/// A QR code symbol: a square of dark and light modules. The encoding itself is done by the
/// QRCoder package.
/// </summary>
public sealed class QrCode
{
    /// <summary>QRCoder's matrix carries a four-module quiet zone on every side.</summary>
    private const int QuietZone = 4;

    private readonly List<BitArray> _modules;

    private QrCode(List<BitArray> modules) => _modules = modules;

    /// <summary>Modules on a side, quiet zone excluded.</summary>
    public int Size => _modules.Count - 2 * QuietZone;

    /// <summary>True for a dark module; x is the column and y the row, from the top-left corner.</summary>
    public bool this[int x, int y] => _modules[y + QuietZone][x + QuietZone];

    /// <summary>Encodes a text in the smallest symbol that holds it.</summary>
    /// <exception cref="ArgumentException">The text is too long for any QR code at that error correction level.</exception>
    public static QrCode Encode(string text, QrErrorCorrection ecc)
    {
        var level = ecc switch
        {
            QrErrorCorrection.Low => QRCodeGenerator.ECCLevel.L,
            QrErrorCorrection.Medium => QRCodeGenerator.ECCLevel.M,
            QrErrorCorrection.Quartile => QRCodeGenerator.ECCLevel.Q,
            _ => QRCodeGenerator.ECCLevel.H,
        };
        try
        {
            using var generator = new QRCodeGenerator();
            return new QrCode(generator.CreateQrCode(text ?? "", level).ModuleMatrix);
        }
        catch (DataTooLongException ex)
        {
            throw new ArgumentException("The text is too long for a QR code.", nameof(text), ex);
        }
    }
}
