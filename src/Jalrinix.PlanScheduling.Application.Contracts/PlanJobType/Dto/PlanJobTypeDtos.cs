/*
 * Request shapes for adding a job type by name and renaming one by id.
 */
using System;

namespace Jalrinix.PlanScheduling.PlanJobType.Dto
{
    public class PlanJobTypeInsertDto
    {
        public string Name { get; set; }
    }

    public class PlanJobTypeUpdateDto
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }
}
