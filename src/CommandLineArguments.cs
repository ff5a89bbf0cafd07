using System.Collections.Generic;

namespace Pelmemex.BioMark.BiomarkC19I
{
    /// <summary>
    /// Splits the command line into position arguments (the file names), keyed "$0", "$1", ... in
    /// order, and options that start with '-'. "-panel" takes the next word as its value; any
    /// other option stands alone and reads "true". Options may come before or after the files.
    /// </summary>
    public class CommandLineArguments
    {
        private readonly List<string> positionArguments = new List<string>();
        private readonly Dictionary<string, string> options = new Dictionary<string, string>();

        public CommandLineArguments(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg.Length > 1 && arg[0] == '-')
                {
                    string name = arg.Substring(1);
                    if (name == "panel" && i + 1 < args.Length)
                        options[name] = args[++i];
                    else
                        options[name] = "true";
                }
                else
                    positionArguments.Add(arg);
            }
        }

        public bool HasPositionArguments => positionArguments.Count > 0;

        public int NumberOfPositionArguments => positionArguments.Count;

        /// <summary>
        /// Returns null for a position that was not given.
        /// </summary>
        public string PositionArguments(string key)
        {
            int index;
            if (int.TryParse(key.TrimStart('$'), out index) && index < positionArguments.Count)
                return positionArguments[index];
            return null;
        }

        /// <summary>
        /// The value of an option by its name without the dash, or null when it was not given.
        /// </summary>
        public string this[string name]
        {
            get
            {
                string value;
                return options.TryGetValue(name, out value) ? value : null;
            }
        }
    }
}
