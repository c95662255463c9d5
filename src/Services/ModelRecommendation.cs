/*
 * Five model ratings, declared in order from BestMatch through RequiresMoreRAM.
 */
namespace SelriLio.Services;

public enum ModelRecommendation
{
    BestMatch,
    GreatChoice,
    GoodChoice,
    Slow,
    RequiresMoreRAM
}
