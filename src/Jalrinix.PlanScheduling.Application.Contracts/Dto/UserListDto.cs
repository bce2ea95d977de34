/*
 * Carries one user's id, given name and surname for list results.
 */
using System;

namespace Jalrinix.PlanScheduling.Dto
{
    public class UserListDto
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Surname { get; set; }
    }
}
