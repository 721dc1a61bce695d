/*
 * Describes a first-in first-out queue with a Name, a Capacity and a Count, where Insert reports
 * success as a bool and elements can also be read by index without removing them; the patchable
 * variant adds in-place Update at an index.
 */
namespace Cyravo.CymeVo
{
    public interface IFifo<T>
    {
        void Clear();
        T Extract();
        bool Insert(T element);

        T ReadButDontExtract(int index);

        string Name {
            get;
        }
        int Capacity {
            get;
        }
        int Count {
            get;
        }
    }

    public interface IFifoPatchable<T> : IFifo<T>
    {
        bool Update(int index, T newValue);
    }
}
