namespace Brinelor.Desktop.AiCad.Models;
