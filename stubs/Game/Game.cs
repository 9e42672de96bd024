// Stand-in for the game (Nivalis): placeholder until the game stand-in is written.
namespace Nivalis { }
