/*
 * Entry point that passes its command-line arguments unchanged to DictionaryInspector.Main.
 */
using System;
using MeldaRel.Networking;

namespace dictmon {
	public class MainClass {
		
        /// <summary>
        /// Runs the main thread in a single-threaded COM apartment.
        /// </summary>
        [STAThread()]
        private static void Main(string[] args) {
            DictionaryInspector.Main(args);
        }
	}
}
