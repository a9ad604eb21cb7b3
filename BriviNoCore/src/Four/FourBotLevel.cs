/*
 * Declares the difficulty scale for the four-player bot, from Easy to Hard.
 */
namespace BriviNo.Core.Four;

public enum FourBotLevel { Easy, Normal, Hard }
