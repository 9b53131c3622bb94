/*
 * Three enemy kinds; in declaration order Standard is 0, Unique 1 and Boss 2.
 */
namespace IncreasedEnemyCount
{
    internal enum EnemyCategory
    {
        Standard,
        Unique,
        Boss
    }
}
