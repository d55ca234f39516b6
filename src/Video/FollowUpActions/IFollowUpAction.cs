/*
 * Contract for a runnable action with click and close callbacks taking untyped arguments.
 */
using GalriLix.Video;

namespace GalriLix.Video.FollowUpActions
{
    public interface IFollowUpAction
    {
        void Execute();

        void OnClickCallback(object optionalParams);

        void OnCloseCallback(object optionalParams);


    }
}
