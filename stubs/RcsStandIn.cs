// Stand-in for the AGV dispatch system (RCS): accepts a new task with a source and a target and
// answers code 200, else code 400 with the reason. Each request is printed with its answer.
namespace Stubs
{
    public class RcsStandIn
    {
        public record TaskGeneration(string taskid, string taskType, string floor, string param1, string param2);

        private readonly HashSet<string> _taskIds = new HashSet<string>();

        public void Map(WebApplication app)
        {
            app.MapPost("/rcs/TaskGeneration", (TaskGeneration task) =>
            {
                var answer = Accept(task);
                Console.WriteLine($"RCS  TaskGeneration {StandIns.Json(task)} -> {StandIns.Json(answer)}");
                return answer;
            });
        }

        private object Accept(TaskGeneration task)
        {
            if (string.IsNullOrEmpty(task.param1) || string.IsNullOrEmpty(task.param2))
            {
                return new { code = 400, Message = "起点或终点为空" };
            }
            lock (_taskIds)
            {
                if (string.IsNullOrEmpty(task.taskid) || !_taskIds.Add(task.taskid))
                {
                    return new { code = 400, Message = $"任务号【{task.taskid}】为空或已存在" };
                }
            }
            return new { code = 200, Message = "成功" };
        }
    }
}
