/*
 * Plain option sets for layout parts; in each, the first member has value zero and is the enum's
 * default.
 */
namespace Dalvidex.Layout;

public enum TextAlign { Left, Centre, Right }

public enum VerticalTextAlign { Top, Centre, Bottom }

public enum ImageFit { Fill, Uniform, UniformToFill, None }

public enum LampShape { Rectangle, RoundedSquare, Round }

public enum MoneyReadoutSource { Credit, Bank }

public enum RomRole { Program, Driven, Player, Sibling, TopBox, Data }
