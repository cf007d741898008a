// Stand-in for the game's Peak.Network.NetworkingUtilities: cleans a player's nickname for display.
using System.Text;

namespace Peak.Network
{
    public static class NetworkingUtilities
    {
        private const int MaxLength = 32;

        /// <summary>
        /// Drops control characters and rich-text brackets, trims, and cuts to 32 characters.
        /// </summary>
        public static string Sanitize(string text)
        {
            var builder = new StringBuilder(text.Length);
            foreach (char character in text)
            {
                if (!char.IsControl(character) && character != '<' && character != '>')
                {
                    builder.Append(character);
                }
            }

            string result = builder.ToString().Trim();
            return result.Length > MaxLength ? result.Substring(0, MaxLength) : result;
        }
    }
}
