namespace Pathfinding {}
