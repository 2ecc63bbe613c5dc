/*
 * Reads one console line with inline completion taken from a list of candidates. On each key the
 * text is updated, the first candidate that extends it is found, and the row where reading began
 * is cleared and redrawn with the typed part followed by the rest of the match in hintColor. Tab
 * either fills in that match or, once the text equals a candidate, cycles through the candidates.
 * Enter ends input and returns the completed match, or the typed text when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace QopsModule.Helpers
{
    public class Hinter
    {
        public static string ReadHintedLine<T>(IEnumerable<T> hintSource, string inputRegex = ".*", ConsoleColor hintColor = ConsoleColor.DarkGray)
        {
            // Uses each item's ToString as its hint text.
            return ReadHintedLine(hintSource, x => x.ToString(), inputRegex, hintColor);
        }

        public static string ReadHintedLine<T>(IEnumerable<T> hintSource, Func<T,string> hintField, string inputRegex = ".*", ConsoleColor hintColor = ConsoleColor.DarkGray)
        {
            ConsoleKeyInfo keyInfo;
            var originalCursorTop = Console.CursorTop;
            var previousMatch = string.Empty;
            var userInput = string.Empty;
            var hint = string.Empty;
            // Candidate strings are built once here for Tab cycling, while the match search below
            // projects hintSource again on every key.
            var candidatesList = hintSource.Select(item => hintField(item)).ToList();
            var loopIndex = 0;
            var firstIteration = true;

            // Enter as the very first key skips the loop and returns an empty string.
            while ((keyInfo = Console.ReadKey()).Key != ConsoleKey.Enter)
            {
                if (keyInfo.Key == ConsoleKey.Backspace)
                {
                    userInput = userInput.Any() ?  userInput.Remove(userInput.Length - 1, 1) : string.Empty;
                }
                else if (keyInfo.Key == ConsoleKey.Tab)
                {
                    // When the text is exactly a candidate, Tab walks the list in order from
                    // loopIndex and wraps to the start after the last one.
                    if(candidatesList.Contains(userInput))
                    {
                        userInput = candidatesList[loopIndex];
                        loopIndex++;
                        if(loopIndex == candidatesList.Count)
                        {
                            loopIndex = 0;
                        }
                    }
                    else
                    {
                        // Input that is not a candidate yet is completed to the last prefix
                        // match, when one exists.
                        userInput = previousMatch ?? userInput;
                    }
                }
                else if (Regex.IsMatch(keyInfo.KeyChar.ToString(), inputRegex))
                {
                    userInput += keyInfo.KeyChar.ToString();
                }

                // Case-sensitive prefix search that needs a strictly longer candidate; with
                // "Sales" and "Salesforce" and input "Sal" it picks "Sales", while input "Sales"
                // picks "Salesforce".
                previousMatch = hintSource.Select(item => hintField(item))
                    .FirstOrDefault(item => item.Length > userInput.Length && item.Substring(0, userInput.Length) == userInput);

                hint = previousMatch == null ? userInput : previousMatch;

                ClearCurrentConsoleLine(originalCursorTop);
                // On the first key only, the text jumps straight to the full match when one
                // exists.
                if (firstIteration == true && previousMatch != null)
                {
                    userInput = previousMatch;
                }
                firstIteration = false;
                Console.Write(userInput);

                var currentForeground = Console.ForegroundColor;
                Console.ForegroundColor = hintColor;
                if(userInput.Any())
                {
                    // Prints just the untyped remainder of the hint, so the match reads as a
                    // dimmed continuation of the input.
                    Console.Write(hint.Substring(userInput.Length, hint.Length - userInput.Length));
                }
                Console.ForegroundColor = currentForeground;
            }

            if (userInput.Any())
            {
                // Returns the match shown on screen, which can be longer than what was typed.
                return hint;
            }

            return string.Empty;
        }

        private static void ClearCurrentConsoleLine(int currentLineCursor)
        {
            Console.SetCursorPosition(0, currentLineCursor);
            Console.Write(new string(' ', Console.WindowWidth));
            Console.SetCursorPosition(0, currentLineCursor);
        }
    }
}
