// Stand-in for UnityEngine: placeholder until the engine stand-in is written.
namespace UnityEngine { }
