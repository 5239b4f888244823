using Microsoft.EntityFrameworkCore;
using BrameNex.Data;
using BrameNex.Helper;
using BrameNex.Helper.DTO;
using BrameNex.IRepository;
using BrameNex.Model;
using SystemEnvironment = System.Environment;
using SystemTuple = System.Tuple;

namespace BrameNex.Repository
{
    public partial class MessageRepository : IMessageRepository
    {
    }
}
