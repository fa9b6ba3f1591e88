/*
 * Declares the contract for sounding one keypad digit as a tone.
 */
namespace Telraria.UI.Services.Audio;

public interface IDtmfTonePlayer
{
    void Play(char digit);
}
