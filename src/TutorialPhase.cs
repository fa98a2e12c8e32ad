/// <summary>
/// Tutorial steps, each with its own hostess messages.
/// </summary>
public enum TutorialPhase
{
    FirstSession2,
    FirstSession3,
    FirstSession4,
    Armory1,
    Armory2,
    Armory3,
    Customs1,
    Tanks1,
    DailyMission,
    League1,
    Chests,
    PowerUps,
    ClanTutorial
}
