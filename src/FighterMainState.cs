/*
 * Takes all its behavior from GenericCharacterMain and declares no members of its own.
 */
using EntityStates;

namespace CalvoTix
{
    public class FighterMainState : GenericCharacterMain
    {
    }
}
