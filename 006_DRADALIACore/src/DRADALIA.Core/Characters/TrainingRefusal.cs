/*
 * Training refusals: None is the zero default, followed by six refusal kinds.
 */
namespace DRADALIA.Core.Characters;

public enum TrainingRefusal
{
    None,
    CantLearn,
    TrainerKnowsNoMore,
    AtMost,
    WizardTooLow,
    WrongSchool,
    CantAfford,
}
